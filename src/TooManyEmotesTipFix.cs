using System;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// TooManyEmotes : TerminalPatcher.EditExistingTerminalNodes place l'astuce
    /// des emotes près de la phrase d'aide du terminal ("Type "Help" for a list of
    /// commands.") dans les nœuds Start. Si un autre mod a retiré cette phrase,
    /// l'astuce ne trouve plus sa place. Ici : juste avant EditExistingTerminalNodes,
    /// si un nœud Start n'a plus la phrase, on la remet.
    /// </summary>
    internal static class TooManyEmotesTipFix
    {
        /// <summary>
        /// Ordinal match on this exact text. Any change in spacing or quotes makes every Start node
        /// look stripped.
        /// </summary>
        const string Anchor = "Type \"Help\" for a list of commands.";

        internal static bool Apply(Harmony h)
        {
            Type t = TypeIndex.Find("TooManyEmotes.Patches.TerminalPatcher");
            var m = t != null ? AccessTools.Method(t, "EditExistingTerminalNodes") : null;
            if (m == null) return false;
            // Only a parameterless overload is patched.
            if (m.GetParameters().Length != 0) return false;

            h.Patch(m, prefix: new HarmonyMethod(typeof(TooManyEmotesTipFix), "Prefix"));
            return true;
        }

        static bool _logged;

        /// <summary>Remet la phrase d'aide aux nœuds Start si un autre mod l'a retirée.</summary>
        static void Prefix()
        {
            try
            {
                // The first Terminal found is used. With none in the scene, nothing is done.
                Terminal term = UnityEngine.Object.FindObjectOfType<Terminal>();
                if (term == null || term.terminalNodes == null || term.terminalNodes.specialNodes == null) return;
                foreach (TerminalNode node in term.terminalNodes.specialNodes)
                {
                    if (node == null || node.name != "Start" || node.displayText == null) continue;
                    // A node already carrying the mod's tag has its tip. Adding the sentence again
                    // would duplicate it.
                    if (node.displayText.Contains("[TooManyEmotes]")) continue; // déjà patché par le mod
                    if (node.displayText.IndexOf(Anchor, StringComparison.Ordinal) >= 0) continue; // phrase d'aide en place
                    // Trailing newlines and spaces are trimmed first. For example, "Welcome\n\n"
                    // becomes "Welcome\n\nType \"Help\" for a list of commands.\n\n".
                    node.displayText = node.displayText.TrimEnd('\n', ' ')
                        + "\n\n" + Anchor + "\n\n";
                    if (!_logged)
                    {
                        _logged = true;
                        Plugin.Log.LogInfo("TooManyEmotes : phrase d'aide du terminal remise sur l'écran d'accueil (réécrit par un autre mod) : l'astuce des emotes peut s'y placer.");
                    }
                }
            }
            catch (Exception e)
            {
                // Failures here are logged, unlike in the diagnostics. The prefix returns void, so
                // EditExistingTerminalNodes still runs.
                Plugin.Log.LogWarning("TooManyEmotes : écran d'accueil du terminal non vérifié (" + e.Message + ").");
            }
        }
    }
}
