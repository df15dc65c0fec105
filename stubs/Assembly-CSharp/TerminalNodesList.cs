// Stand-in for the game's TerminalNodesList (Assembly-CSharp): the terminal's words and pages.
using System.Collections.Generic;
using UnityEngine;

public partial class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
    public List<TerminalNode> specialNodes = new List<TerminalNode>();
}
