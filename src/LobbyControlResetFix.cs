using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace PeldaRex
{
    // LobbyControl 2.6.0 (une de ses compilations) envoyait son message « remise à zéro des valeurs du
    // joueur qui rejoint », son correctif des joueurs invisibles, sous le nom de son message
    // « réordonner le radar » : les valeurs du joueur qui rejoint n'étaient jamais remises à zéro. Le
    // code de la méthode d'envoi est lu au lancement : une compilation qui utilise déjà le bon nom
    // n'est pas touchée, une fautive reçoit le bon nom.
    internal static class LobbyControlResetFix
    {
        private const string ResetMessage = "LobbyControl.ResetPlayerValues";
        private const string RadarMessage = "LobbyControl.ReorderRadar";

        private static int _replaced;

        internal static bool Apply(Harmony h)
        {
            Type patch = TypeIndex.Find("LobbyControl.Patches.JoinPatches");
            MethodInfo send = patch != null ? AccessTools.Method(patch, "SendResetPlayerValues") : null;
            if (send == null)
            {
                return false;
            }
            bool right = false, wrong = false;
            foreach (CodeInstruction c in PatchProcessor.GetOriginalInstructions(send))
            {
                if (c.opcode != OpCodes.Ldstr) continue;
                if ((string)c.operand == ResetMessage) right = true;
                if ((string)c.operand == RadarMessage) wrong = true;
            }
            if (right && !wrong)
            {
                Plugin.NotNeeded = "cette version de LobbyControl envoie déjà la remise à zéro sous son propre nom : rien à modifier.";
                return false;
            }
            // Neither name: a different version, reported as such by Plugin.
            if (!wrong)
            {
                return false;
            }
            _replaced = 0;
            h.Patch(send, transpiler: new HarmonyMethod(typeof(LobbyControlResetFix), nameof(Transpiler)));
            // The transpiler ran inside Patch, so the count is final here.
            if (_replaced == 0)
            {
                return false;
            }
            Plugin.Log.LogInfo("LobbyControl : version fautive détectée, la remise à zéro du joueur qui rejoint part maintenant sous son propre nom.");
            return true;
        }

        // Every load of the radar name in the send method becomes the reset name.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction c in instructions)
            {
                if (c.opcode == OpCodes.Ldstr && (string)c.operand == RadarMessage)
                {
                    c.operand = ResetMessage;
                    _replaced++;
                }
                yield return c;
            }
        }
    }
}
