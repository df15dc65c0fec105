// Stand-in for the game's TerminalKeyword (Assembly-CSharp): a word typed in the terminal.
using UnityEngine;

public partial class TerminalKeyword : ScriptableObject
{
    public string word;
    public CompatibleNoun[] compatibleNouns;
}
