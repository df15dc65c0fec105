// Stand-in for the game's TerminalNode (Assembly-CSharp): one page of the terminal.
using UnityEngine;

public partial class TerminalNode : ScriptableObject
{
    public string displayText;
    public int itemCost;
    // Index of the moon a route page sends the ship to; -1 when the page is no route.
    public int buyRerouteToMoon = -1;
    public CompatibleNoun[] terminalOptions;
}
