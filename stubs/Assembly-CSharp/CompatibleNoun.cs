// Stand-in for the game's CompatibleNoun (Assembly-CSharp): a terminal word and the node it leads to.
using System;

[Serializable]
public partial class CompatibleNoun
{
    public TerminalNode result;
}
