// Stand-in for the TooManyEmotes mod (not the mod itself): it puts its tip on the terminal's home
// screen (the Start nodes) just before the vanilla help sentence. Where another mod has removed
// that sentence, the tip finds no place and is not shown.
using UnityEngine;

namespace TooManyEmotes.Patches
{
    public static class TerminalPatcher
    {
        private const string Anchor = "Type \"Help\" for a list of commands.";
        private const string Tip = "[TooManyEmotes]\nType \"Emotes\" for a list of emotes.\n\n";

        public static void EditExistingTerminalNodes()
        {
            Terminal terminal = Object.FindObjectOfType<Terminal>();
            foreach (TerminalNode node in terminal.terminalNodes.specialNodes)
            {
                if (node.name == "Start" && !node.displayText.Contains("[TooManyEmotes]"))
                    node.displayText = node.displayText.Replace(Anchor, Tip + Anchor);
            }
        }
    }
}
