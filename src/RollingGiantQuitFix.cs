using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using Unity.Netcode;

namespace PeldaRex
{
    /// <summary>
    /// RollingGiant : CustomConfig.SetCurrentAi() lit NetworkManager.Singleton
    /// sans protection. À la sortie de la partie, SetCurrentAi() peut être appelé
    /// ALORS QUE Singleton est déjà nul → erreur à chaque sortie.
    /// On le remplace par une lecture null-sûre (transpileur : retire
    /// l'appel Singleton + propriété, appelle un helper qui tolère null).
    /// </summary>
    internal static class RollingGiantQuitFix
    {
        static int _replaced;

        internal static bool Apply(Harmony h)
        {
            Type t = TypeIndex.Find("RollingGiant.Settings.CustomConfig");
            // The empty type array selects the parameterless overload.
            var m = t != null ? AccessTools.Method(t, "SetCurrentAi", new Type[] { }) : null;
            if (m == null) return false;
            _replaced = 0;
            h.Patch(m, transpiler: new HarmonyMethod(typeof(RollingGiantQuitFix), "Transpiler"));
            // The transpiler runs inside Patch, so _replaced is final here. Zero means no
            // Singleton+IsHost/IsServer pair was found, and false is reported.
            return _replaced > 0;
        }

        /// <summary>Helpers appelés en remplacement, avec garde null.</summary>
        internal static bool SafeIsHost()
        {
            var nm = NetworkManager.Singleton;
            return nm != null && nm.IsHost;
        }
        /// <summary>Voir SafeIsHost()</summary>
        internal static bool SafeIsServer()
        {
            var nm = NetworkManager.Singleton;
            return nm != null && nm.IsServer;
        }

        /// <summary>
        /// Remplace le motif Singleton + IsHost/IsServer par un appel helper.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            var singleGetter = AccessTools.PropertyGetter(typeof(NetworkManager), "Singleton");
            var isHostGetter = AccessTools.PropertyGetter(typeof(NetworkManager), "IsHost");
            var isServerGetter = AccessTools.PropertyGetter(typeof(NetworkManager), "IsServer");

            // The loop stops one short because each match reads the following instruction.
            for (int i = 0; i < code.Count - 1; i++)
            {
                // Only a Singleton getter immediately followed by IsHost or IsServer is rewritten.
                // Singleton stored in a local first is left as is.
                if (!object.Equals(code[i].operand, singleGetter)) continue;
                bool isHost = object.Equals(code[i + 1].operand, isHostGetter);
                bool isServer = object.Equals(code[i + 1].operand, isServerGetter);
                if (!(isHost || isServer)) continue;

                // Two instructions that push one bool become a static call pushing the same bool,
                // plus a Nop. Stack depth is unchanged, and any labels on either instruction stay
                // valid because the instructions are edited in place.
                code[i].opcode = OpCodes.Call;
                code[i].operand = AccessTools.Method(typeof(RollingGiantQuitFix),
                    isHost ? "SafeIsHost" : "SafeIsServer");
                code[i + 1].opcode = OpCodes.Nop;
                code[i + 1].operand = null;
                _replaced++;
            }
            return code;
        }
    }
}
