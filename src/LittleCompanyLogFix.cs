using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // LittleCompany parcourt tous les objets et écrit un avertissement pour chacun sans spawnPrefab
    // (« had no spawnPrefab ») : environ 1 800 lignes sans conséquence. Pendant ce parcours, ces
    // avertissements sont comptés au lieu d'être écrits, et une ligne de résumé les remplace. Ses
    // autres avertissements sont écrits comme avant.
    internal static class LittleCompanyLogFix
    {
        private const string Marker = "had no spawnPrefab";
        private static int _count;
        private static int _replaced;

        internal static bool Apply(Harmony h)
        {
            Type items = TypeIndex.Find("LittleCompany.modifications.ItemModification");
            MethodInfo load = items != null ? AccessTools.Method(items, "LoadItems") : null;
            if (load == null)
            {
                return false;
            }
            _replaced = 0;
            h.Patch(load,
                prefix: new HarmonyMethod(typeof(LittleCompanyLogFix), nameof(Reset)),
                postfix: new HarmonyMethod(typeof(LittleCompanyLogFix), nameof(Summary)),
                transpiler: new HarmonyMethod(typeof(LittleCompanyLogFix), nameof(Transpiler)));
            // The transpiler ran inside Patch: no warning call found means a different version.
            return _replaced > 0;
        }

        // Warning calls become calls to the counters below, with the same arguments on the stack.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo bepWarn = AccessTools.Method(typeof(ManualLogSource), nameof(ManualLogSource.LogWarning), new[] { typeof(object) });
            MethodInfo unityWarn = AccessTools.Method(typeof(Debug), nameof(Debug.LogWarning), new[] { typeof(object) });
            foreach (CodeInstruction c in instructions)
            {
                if (bepWarn != null && c.Calls(bepWarn))
                {
                    c.opcode = OpCodes.Call;
                    c.operand = AccessTools.Method(typeof(LittleCompanyLogFix), nameof(SourceWarning));
                    _replaced++;
                }
                else if (unityWarn != null && c.Calls(unityWarn))
                {
                    c.operand = AccessTools.Method(typeof(LittleCompanyLogFix), nameof(UnityWarning));
                    _replaced++;
                }
                yield return c;
            }
        }

        private static bool IsMissingPrefab(object data)
        {
            return data != null && (data.ToString() ?? "").IndexOf(Marker, StringComparison.Ordinal) >= 0;
        }

        private static void SourceWarning(ManualLogSource source, object data)
        {
            if (IsMissingPrefab(data)) _count++;
            else source.LogWarning(data);
        }

        private static void UnityWarning(object data)
        {
            if (IsMissingPrefab(data)) _count++;
            else Debug.LogWarning(data);
        }

        private static void Reset()
        {
            _count = 0;
        }

        private static void Summary()
        {
            if (_count > 0)
            {
                Plugin.Log.LogInfo("LittleCompany : " + _count + " avertissements « " + Marker + " » (objets sans modèle, sans conséquence) résumés en cette ligne.");
            }
        }
    }
}
