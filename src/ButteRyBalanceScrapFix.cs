/*
 * Adds 1 to the exclusive upper bound of each Random.Next draw in RoundManager.SpawnScrapInLevel
 * whose bound is read from SelectableLevel.maxScrap or Item.maxValue. On the early path, a prefix
 * on ButteRyBalance's transpiler edits the IL it receives and skips theirs. On the late path, a
 * last-priority transpiler on the game method also fixes the draws that still lack the +1 and logs
 * how many draws are fixed. Both paths share FindBounds, AddPlusOne and the member handles cached
 * in the static fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;

namespace PeldaRex
{
    // ButteRyBalance transpile RoundManager.SpawnScrapInLevel ; avec Lategame Upgrades, les
    // tirages rand.Next bornés par maxScrap / maxValue n'atteignent jamais leur borne haute,
    // exclusive. On ajoute 1 à chacune de ces bornes : à la place de leur transpileur quand
    // il est posé avant les autres mods, sinon par un transpileur posé en dernier sur
    // SpawnScrapInLevel, qui laisse de côté les tirages déjà corrigés.
    internal static class ButteRyBalanceScrapFix
    {
        /// <summary>
        /// Set by whichever of ApplyEarly or Apply runs, then read by FindBounds to recognize the
        /// bound loads and the Next(int, int) calls.
        /// </summary>
        private static FieldInfo _maxScrap, _maxValue;
        private static MethodInfo _next;
        /// <summary>
        /// Keeps Check's summary to one log line, since Harmony reruns every transpiler each time
        /// the method is patched again.
        /// </summary>
        private static bool _logged;

        // posé avant les autres mods, dès le chargement de ButteRyBalance
        internal static bool ApplyEarly(Harmony h, Assembly a)
        {
            Type t = a.GetType("ButteRyBalance.Patches.RoundManagerPatches", false);
            MethodInfo transpiler = t == null ? null
                : AccessTools.Method(t, "RoundManager_Trans_SpawnScrapInLevel");
            _maxScrap = AccessTools.Field(typeof(SelectableLevel), "maxScrap");
            _maxValue = AccessTools.Field(typeof(Item), "maxValue");
            _next = AccessTools.Method(typeof(System.Random), "Next",
                new Type[] { typeof(int), typeof(int) });
            // If any handle is missing, the expected shape cannot be matched, so nothing is
            // patched and false tells the caller the fix was not placed.
            if (transpiler == null || _maxScrap == null || _maxValue == null || _next == null)
                return false;
            h.Patch(transpiler, prefix: new HarmonyMethod(typeof(ButteRyBalanceScrapFix), nameof(TheirTranspilerPrefix)));
            return true;
        }

        // exécuté à la place du transpileur de Butte Ry : ajoute 1 aux bornes trouvées
        private static bool TheirTranspilerPrefix(IEnumerable<CodeInstruction> instructions,
            ref IEnumerable<CodeInstruction> __result)
        {
            try
            {
                List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
                int done;
                List<int> bounds = FindBounds(codes, out done);
                // Three draws are expected, and already-fixed ones count too; if only two are
                // found, for instance, their transpiler runs unchanged.
                if (bounds.Count + done < 3)
                    return true; // forme inattendue : leur transpileur s'applique

                AddPlusOne(codes, bounds);
                __result = codes;
                // Returning false skips their transpiler, and Harmony takes __result, the original
                // IL plus the added increments, as its output.
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("ButteRyBalance : remplacement du transpiler des objets impossible ("
                                      + e.Message + ").");
                return true;
            }
        }

        internal static bool Apply(Harmony h)
        {
            Type roundType = TypeIndex.Find("ButteRyBalance.Patches.RoundManagerPatches");
            MethodInfo transpiler = roundType == null ? null
                : AccessTools.Method(roundType, "RoundManager_Trans_SpawnScrapInLevel");
            MethodInfo original = AccessTools.Method(typeof(RoundManager), "SpawnScrapInLevel", Type.EmptyTypes);

            _maxScrap = AccessTools.Field(typeof(SelectableLevel), "maxScrap");
            _maxValue = AccessTools.Field(typeof(Item), "maxValue");
            _next = AccessTools.Method(typeof(System.Random), "Next", new Type[] { typeof(int), typeof(int) });
            if (transpiler == null || original == null || _maxScrap == null || _maxValue == null || _next == null)
                return false;

            // déjà posé avant les autres mods : pas une seconde fois
            if (!Avance.ScrapPose)
                h.Patch(transpiler, prefix: new HarmonyMethod(typeof(ButteRyBalanceScrapFix), nameof(TheirTranspilerPrefix)));
            // Last priority lets Check see the IL after every other transpiler, so it counts the
            // draws the prefix already fixed and adds +1 only to those left.
            h.Patch(original, transpiler: new HarmonyMethod(typeof(ButteRyBalanceScrapFix), nameof(Check)) { priority = Priority.Last });
            return true;
        }

        private static IEnumerable<CodeInstruction> Check(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
            try
            {
                int done;
                List<int> bounds = FindBounds(codes, out done);
                int encore = bounds.Count;
                AddPlusOne(codes, bounds);
                if (!_logged)
                {
                    _logged = true;
                    int fait = done + encore;
                    if (fait >= 3)
                        Plugin.Log.LogInfo("ButteRyBalance : nombre d'objets maximum de nouveau atteignable (conflit avec Lategame Upgrades réglé, "
                            + fait + " tirages corrigés" + (encore > 0 ? ", dont " + encore + " par le correctif" : "") + ").");
                    else
                        Plugin.Log.LogWarning("ButteRyBalance : forme inattendue de SpawnScrapInLevel, seulement " + fait
                            + " tirage(s) sur 3 corrigé(s).");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("ButteRyBalance : vérification du tirage des objets impossible (" + e.Message + ").");
                // Returns the untouched input rather than the list, which may be half edited.
                return instructions;
            }
            return codes;
        }

        // positions des appels Next(_, maxScrap / maxValue) encore sans +1 ; done compte
        // ceux qui l'ont déjà
        private static List<int> FindBounds(List<CodeInstruction> codes, out int done)
        {
            List<int> a = new List<int>();
            done = 0;
            for (int i = 1; i < codes.Count; i++)
            {
                if (codes[i].opcode != OpCodes.Callvirt || !Equals(codes[i].operand, _next))
                    continue;
                int b = i - 1;
                // An ldc.i4.1; add pair just before the call marks a draw as already fixed, and
                // the scan steps back over it to reach the bound itself.
                bool fait = b >= 1 && codes[b].opcode == OpCodes.Add && codes[b - 1].opcode == OpCodes.Ldc_I4_1;
                if (fait)
                    b -= 2;
                // One optional static int-to-int call on the bound may sit between the field load
                // and the increment.
                if (b >= 0 && IsIntToIntStaticCall(codes[b]))
                    b--;
                // Example: ldfld maxScrap; callvirt Next is recorded at the call's index, while
                // ldfld maxValue; call f(int); ldc.i4.1; add; callvirt Next raises done instead.
                // Any other value pushed last is ignored.
                if (b >= 0 && codes[b].opcode == OpCodes.Ldfld
                    && (Equals(codes[b].operand, _maxScrap) || Equals(codes[b].operand, _maxValue)))
                {
                    if (fait)
                        done++; // +1 déjà présent
                    else
                        a.Add(i);
                }
            }
            return a;
        }

        /// <summary>
        /// True only for a call to a static method that takes one int and returns int, the only
        /// kind of wrapper FindBounds allows on a bound.
        /// </summary>
        private static bool IsIntToIntStaticCall(CodeInstruction ci)
        {
            if (ci.opcode != OpCodes.Call)
                return false;
            MethodInfo m = ci.operand as MethodInfo;
            if (m == null || !m.IsStatic || m.ReturnType != typeof(int))
                return false;
            ParameterInfo[] ps = m.GetParameters();
            return ps.Length == 1 && ps[0].ParameterType == typeof(int);
        }

        // ajoute 1 à la borne haute, exclusive, juste avant chaque appel
        private static void AddPlusOne(List<CodeInstruction> codes, List<int> positions)
        {
            // Walks the positions from last to first so that an insertion does not shift the
            // indices still to be used: with [10, 25], inserting at 10 first would move the second
            // call to 27.
            for (int k = positions.Count - 1; k >= 0; k--)
            {
                int i = positions[k];
                CodeInstruction one = new CodeInstruction(OpCodes.Ldc_I4_1);
                // Labels move from the call to the new ldc.i4.1, so a branch that landed on the
                // call now also passes through the increment.
                one.labels.AddRange(codes[i].labels);
                codes[i].labels.Clear();
                codes.InsertRange(i, new[] { one, new CodeInstruction(OpCodes.Add) });
            }
        }
    }
}
