using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace PeldaRex
{
    // Y4NGZCore : à l'arrivée, la vérification des modules attend 20 s la liste de l'hôte, puis
    // affiche une alerte rouge « MOD MISMATCH ». Un jeu lent à rejoindre atteint cette limite avec les
    // mêmes mods. Chaque constante de 20 s de la coroutine d'attente est remplacée par TimeoutSeconds.
    internal static class Y4NGZHandshakeFix
    {
        // Set by Plugin from [Y4NGZ] ModCheckTimeoutSeconds; applied only above 20.
        internal static int TimeoutSeconds = 120;

        private const float ModDelay = 20f;
        private static int _replaced;

        internal static bool Apply(Harmony h)
        {
            var type = TypeIndex.Find("Y4NGZCompany.Core.Networking.ModCheckHandshake");
            var wait = type == null ? null : AccessTools.Method(type, "WaitForHostManifest");
            // The wait is a coroutine: its body is the enumerator's MoveNext.
            var moveNext = wait == null ? null : AccessTools.EnumeratorMoveNext(wait);
            if (moveNext == null)
            {
                return false;
            }
            _replaced = 0;
            h.Patch(moveNext, transpiler: new HarmonyMethod(typeof(Y4NGZHandshakeFix), nameof(Transpiler)));
            // Set by the transpiler during Patch: no 20 s constant means the code has changed.
            return _replaced > 0;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var timeout = AccessTools.Method(typeof(Y4NGZHandshakeFix), nameof(Timeout));
            var list = new List<CodeInstruction>(instructions);
            int count = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].opcode == OpCodes.Ldc_R4 && (float)list[i].operand == ModDelay)
                {
                    // Same stack effect (pushes one float); labels and blocks stay on the slot.
                    list[i] = new CodeInstruction(OpCodes.Call, timeout) { labels = list[i].labels, blocks = list[i].blocks };
                    count++;
                }
            }
            _replaced = count;
            if (count == 0)
            {
                Plugin.Log.LogWarning("Y4NGZ : délai de 20 s introuvable dans la vérification des modules ; rien n'est changé.");
            }
            return list;
        }

        public static float Timeout()
        {
            return TimeoutSeconds;
        }
    }
}
