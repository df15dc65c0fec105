using System;
using System.Reflection;
using HarmonyLib;
using TMPro;

namespace PeldaRex
{
    // Terminal : à son ouverture, la taille du texte est calculée (TMP_Text.ForceMeshUpdate) et le
    // curseur placé (TMP_InputField.ForceLabelUpdate) tout de suite, dans BeginUsingTerminal. Sinon
    // TextMeshPro fait les deux à la reconstruction suivante du canevas, et le curseur demande une
    // reconstruction depuis l'intérieur de celle-ci : « Trying to add Caret ... for graphic rebuild
    // while we are already inside a graphic rebuild loop » à la première ouverture. Chez chaque
    // joueur.
    internal static class TerminalCaretLayoutFix
    {
        internal static bool Apply(Harmony h)
        {
            MethodInfo begin = AccessTools.Method(typeof(Terminal), "BeginUsingTerminal");
            if (begin == null)
            {
                return false;
            }
            h.Patch(begin, postfix: new HarmonyMethod(typeof(TerminalCaretLayoutFix), nameof(Postfix)));
            return true;
        }

        private static void Postfix(Terminal __instance)
        {
            try
            {
                TMP_InputField screenText = __instance.screenText;
                if (screenText == null)
                {
                    return;
                }
                if (screenText.textComponent != null)
                {
                    screenText.textComponent.ForceMeshUpdate();
                }
                screenText.ForceLabelUpdate();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Terminal : mise en page du texte et du curseur impossible à l'ouverture (" + e.Message + ").");
            }
        }
    }
}
