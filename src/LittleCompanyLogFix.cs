using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;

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

        // The mod's LogWarning calls become calls to SourceWarning, with the same arguments on the
        // stack.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo bepWarn = AccessTools.Method(typeof(ManualLogSource), nameof(ManualLogSource.LogWarning), new[] { typeof(object) });
            foreach (CodeInstruction c in instructions)
            {
                if (c.Calls(bepWarn))
                {
                    c.opcode = OpCodes.Call;
                    c.operand = AccessTools.Method(typeof(LittleCompanyLogFix), nameof(SourceWarning));
                    _replaced++;
                }
                yield return c;
            }
        }

        private static void SourceWarning(ManualLogSource source, object data)
        {
            if (data != null && data.ToString().IndexOf(Marker, StringComparison.Ordinal) >= 0) _count++;
            else source.LogWarning(data);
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
