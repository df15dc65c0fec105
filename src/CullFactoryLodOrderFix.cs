// CullFactory : avant chaque SetLODs de « DisableInteriorLODCulling » et de « RestoreInteriorLODCulling », les
// hauteurs de transition des niveaux de détail sont remises en ordre strictement décroissant, pour qu'aucun niveau
// ne soit masqué avant un niveau plus détaillé.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// The transpiler swaps each LODGroup.SetLODs call in the patched methods for SetLodsInOrder.
    /// That method corrects the heights in the passed array, then makes the real SetLODs call.
    /// </summary>
    internal static class CullFactoryLodOrderFix
    {
        private static int _fixedGroups;

        /// <summary>
        /// The type is looked up by name, so the method returns false when it is absent. True means
        /// at least one of the two methods got the transpiler.
        /// </summary>
        internal static bool Apply(Harmony h)
        {
            Type t = TypeIndex.Find("CullFactory.Behaviours.CullingMethods.CullingMethod");
            if (t == null)
            {
                return false;
            }

            int n = 0;
            foreach (string name in new[] { "DisableInteriorLODCulling", "RestoreInteriorLODCulling" })
            {
                MethodInfo m = AccessTools.Method(t, name);
                if (m == null)
                {
                    continue;
                }

                h.Patch(m, transpiler: new HarmonyMethod(typeof(CullFactoryLodOrderFix), nameof(Transpiler)));
                n++;
            }

            return n > 0;
        }

        /// <summary>
        /// The instance call leaves the group and then the array on the stack, which matches the
        /// static SetLodsInOrder(group, lods). Changing the opcode and operand is therefore enough.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            MethodInfo set = AccessTools.Method(typeof(LODGroup), "SetLODs", new[] { typeof(LOD[]) });
            MethodInfo ours = AccessTools.Method(typeof(CullFactoryLodOrderFix), nameof(SetLodsInOrder));
            int n = 0;
            foreach (CodeInstruction ins in code)
            {
                if (ins.Calls(set))
                {
                    ins.opcode = OpCodes.Call;
                    ins.operand = ours;
                    n++;
                }

                yield return ins;
            }

            // This runs only after Harmony has read every instruction, since the method is an
            // iterator. With no match, the IL is passed through unchanged.
            if (n == 0)
            {
                Plugin.Log.LogWarning("CullFactory : appel de SetLODs introuvable (version différente ?) : rien changé.");
            }
        }

        /// <summary>
        /// If the group or the array is null, the method returns without calling SetLODs at all.
        /// </summary>
        private static void SetLodsInOrder(LODGroup group, LOD[] lods)
        {
            if (group == null || lods == null)
            {
                return;
            }

            string before = null;
            // The loop walks from the second-to-last level toward level 0, so each level is
            // compared with the already corrected one after it. For example, [0.2, 0.3] becomes
            // [0.3001, 0.3], and [0.5, 0.3, 0.3] becomes [0.5, 0.3001, 0.3].
            for (int i = lods.Length - 2; i >= 0; i--)
            {
                // strict : à égalité le moteur cache les deux niveaux en même temps.
                if (lods[i].screenRelativeTransitionHeight <= lods[i + 1].screenRelativeTransitionHeight)
                {
                    // The heights are captured only before the first change, for the log line.
                    if (before == null)
                    {
                        before = Heights(lods);
                    }

                    // LOD is a struct, but indexing the array writes the element in place, so the
                    // caller's array changes. The cap means a level after one at 1 also gets
                    // exactly 1.
                    lods[i].screenRelativeTransitionHeight = Mathf.Min(1f, lods[i + 1].screenRelativeTransitionHeight + 0.0001f);
                }
            }

            if (before != null)
            {
                _fixedGroups++;
                // Five detailed lines are logged, then one summary line on the sixth group, then
                // nothing more; the counter keeps counting.
                if (_fixedGroups <= 5)
                {
                    Plugin.Log.LogInfo("CullFactory : niveaux de détail remis en ordre pour « " + AnimationSoundSourceFix.Path(group.transform) + " » : " + before + " → " + Heights(lods) + " (corrigés : " + _fixedGroups + ").");
                }
                else if (_fixedGroups == 6)
                {
                    Plugin.Log.LogInfo("CullFactory : d'autres niveaux de détail remis en ordre (lignes suivantes non écrites).");
                }
            }

            // The real call is made whether or not anything changed.
            group.SetLODs(lods);
        }

        /// <summary>
        /// The heights are printed with up to four decimals, space-separated and bracketed, for
        /// example "[0.5 0.3001 0.3]".
        /// </summary>
        private static string Heights(LOD[] lods)
        {
            string s = "";
            for (int i = 0; i < lods.Length; i++)
            {
                s += (i > 0 ? " " : "") + lods[i].screenRelativeTransitionHeight.ToString("0.####");
            }

            return "[" + s + "]";
        }
    }
}
