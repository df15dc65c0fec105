/*
 * Inserts a call to TurboTank.GetAdditionalTurboCapacity right after the turbo maximum in
 * VehicleController.AddTurboBoost (int overload) and ReactToDamage (float overload) when
 * ButteRyBalance is present. One path is a prefix on the LCCU helper
 * IncreaseTurboCapacityTranspile that does the search itself, inserts the call if needed and hands
 * back the call's position. The other is a pair of last-priority transpilers on the two game
 * methods that insert the call only when it is not already there, each logging once. FindMax
 * recognises the maximum as either the literal 5 or 5f or the ButteRyBalance static field or
 * divisor call, each a fixed number of instructions after a turboBoosts load.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace PeldaRex
{
    // Turbo Tank (LCCU) avec ButteRyBalance : remet l'appel à la capacité supplémentaire juste après le maximum de turbos.
    internal static class TurboTankFix
    {
        /// <summary>
        /// Instance field load used as the anchor from which FindMax measures the distance to the
        /// maximum.
        /// </summary>
        private static FieldInfo _turboBoosts;

        /// <summary>
        /// Static field that stands where the literal 5 was in the int case.
        /// </summary>
        private static FieldInfo _brbMax;

        /// <summary>
        /// Parameterless method whose call stands where 5f was in the float case.
        /// </summary>
        private static MethodInfo _brbDivisor;
        /// <summary>
        /// The int overload goes after the AddTurboBoost maximum, the float overload after the
        /// ReactToDamage one.
        /// </summary>
        private static MethodInfo _addInt;

        private static MethodInfo _addFloat;

        /// <summary>
        /// One-time log flags, one for each patched game method.
        /// </summary>
        private static bool _loggedAdd;

        private static bool _loggedReact;

        // Variante appelée avec l'assembly de LCCU.
        internal static bool ApplyEarly(Harmony h, Assembly a)
        {
            Type host = a.GetType("LategameCompanyCruiserUpgrades.Patches.VehicleControllerPatcher", false);
            Type tier = a.GetType("LategameCompanyCruiserUpgrades.Upgrades.TierUpgrades.TurboTank", false);
            // The ButteRyBalance type is looked up through Avance.Trouver, while the LCCU types
            // come from the given assembly.
            Type brb = Avance.Trouver("ButteRyBalance.Patches.Objects.VehicleControllerPatches");
            if (host == null || tier == null || brb == null)
            {
                return false;
            }

            MethodInfo theirs = AccessTools.Method(host, "IncreaseTurboCapacityTranspile");
            _turboBoosts = AccessTools.Field(typeof(VehicleController), nameof(VehicleController.turboBoosts));
            _brbMax = AccessTools.Field(brb, "turboBoosts");
            _brbDivisor = AccessTools.Method(brb, "GetTurboDivisor", Type.EmptyTypes);
            _addInt = AccessTools.Method(tier, "GetAdditionalTurboCapacity", new[] { typeof(int) });
            _addFloat = AccessTools.Method(tier, "GetAdditionalTurboCapacity", new[] { typeof(float) });
            // Any missing handle returns false before anything is patched.
            if (theirs == null || _turboBoosts == null || _brbMax == null || _brbDivisor == null || _addInt == null || _addFloat == null)
            {
                return false;
            }

            h.Patch(theirs, prefix: new HarmonyMethod(typeof(TurboTankFix), nameof(HelperPrefix)));
            return true;
        }

        internal static bool Apply(Harmony h)
        {
            Type theirHost = TypeIndex.Find("LategameCompanyCruiserUpgrades.Patches.VehicleControllerPatcher");
            Type theirTank = TypeIndex.Find("LategameCompanyCruiserUpgrades.Upgrades.TierUpgrades.TurboTank");
            Type brbHost = TypeIndex.Find("ButteRyBalance.Patches.Objects.VehicleControllerPatches");

            // Without the LCCU types it returns false silently; without ButteRyBalance it records
            // why in Plugin.NotNeeded.
            if (theirHost == null || theirTank == null)
            {
                return false;
            }

            if (brbHost == null)
            {
                Plugin.NotNeeded = "ButteRyBalance absent, pas de conflit.";
                return false;
            }

            MethodInfo theirs = AccessTools.Method(theirHost, "IncreaseTurboCapacityTranspile");
            _turboBoosts = AccessTools.Field(typeof(VehicleController), nameof(VehicleController.turboBoosts));
            _brbMax = AccessTools.Field(brbHost, "turboBoosts");
            _brbDivisor = AccessTools.Method(brbHost, "GetTurboDivisor", Type.EmptyTypes);
            _addInt = AccessTools.Method(theirTank, "GetAdditionalTurboCapacity", new[] { typeof(int) });
            _addFloat = AccessTools.Method(theirTank, "GetAdditionalTurboCapacity", new[] { typeof(float) });

            MethodInfo addBoost = AccessTools.Method(typeof(VehicleController), nameof(VehicleController.AddTurboBoost));
            MethodInfo damage = AccessTools.Method(typeof(VehicleController), nameof(VehicleController.ReactToDamage));
            if (theirs == null || _turboBoosts == null || _brbMax == null || _brbDivisor == null || _addInt == null || _addFloat == null || addBoost == null || damage == null)
            {
                return false;
            }

            // The helper prefix is added only when Avance.TurboPose is false; both transpilers are
            // always added.
            if (!Avance.TurboPose)
            {
                h.Patch(theirs, prefix: new HarmonyMethod(typeof(TurboTankFix), nameof(HelperPrefix)));
            }

            // Transpilers en dernier : l'appel n'est ajouté que s'il manque encore.
            h.Patch(addBoost, transpiler: new HarmonyMethod(typeof(TurboTankFix), nameof(CheckAddTurboBoost)) { priority = Priority.Last });
            h.Patch(damage, transpiler: new HarmonyMethod(typeof(TurboTankFix), nameof(CheckReactToDamage)) { priority = Priority.Last });
            return true;
        }

        /// <summary>
        /// Parameters match the helper's by name. On success it sets index to the position of the
        /// inserted or existing call and returns false so the helper body is skipped; on a null
        /// list, no match or an exception it returns true and the helper runs unchanged.
        /// </summary>
        private static bool HelperPrefix(ref int index, ref List<CodeInstruction> codes, bool isFloat)
        {
            try
            {
                if (codes == null)
                {
                    return true;
                }

                // Searches from the caller's index, so a helper called again for later occurrences
                // continues past the earlier ones.
                int maxIdx = FindMax(codes, index, isFloat);
                if (maxIdx < 0)
                {
                    return true;
                }

                // Checking the next instruction first stops a second copy of the call being
                // inserted.
                if (!IsCallTo(codes, maxIdx + 1, isFloat ? _addFloat : _addInt))
                {
                    codes.Insert(maxIdx + 1, new CodeInstruction(OpCodes.Call, isFloat ? _addFloat : _addInt));
                }

                index = maxIdx + 1;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Turbo Tank : recherche corrigée impossible ({e.Message}).");
                return true;
            }
        }

        private static IEnumerable<CodeInstruction> CheckAddTurboBoost(IEnumerable<CodeInstruction> instructions)
        {
            return Check(instructions, false, ref _loggedAdd);
        }

        private static IEnumerable<CodeInstruction> CheckReactToDamage(IEnumerable<CodeInstruction> instructions)
        {
            return Check(instructions, true, ref _loggedReact);
        }

        /// <summary>
        /// Takes the log flag by reference so each game method keeps its own flag. On an exception
        /// it returns the original instructions.
        /// </summary>
        private static IEnumerable<CodeInstruction> Check(IEnumerable<CodeInstruction> instructions, bool isFloat, ref bool logged)
        {
            List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
            try
            {
                // Only the first maximum in the method is handled.
                int maxIdx = FindMax(codes, 0, isFloat);
                bool fixedHere = false;
                if (maxIdx >= 0)
                {
                    // S'il est déjà là, l'appel suit directement le chargement du maximum.
                    if (!IsCallTo(codes, maxIdx + 1, isFloat ? _addFloat : _addInt))
                    {
                        codes.Insert(maxIdx + 1, new CodeInstruction(OpCodes.Call, isFloat ? _addFloat : _addInt));
                        fixedHere = true;
                    }
                }

                if (!logged)
                {
                    logged = true;
                    string cap = isFloat ? "jauge de turbo (ReactToDamage)" : "maximum de turbos (AddTurboBoost)";
                    if (maxIdx >= 0)
                    {
                        // The suffix tells whether the call was added here or was already present.
                        Plugin.Log.LogInfo($"Turbo Tank : {cap} de nouveau augmenté par l'amélioration{(fixedHere ? " (appel ajouté par le correctif)." : ".")}");
                    }
                    else
                    {
                        Plugin.Log.LogWarning($"Turbo Tank : {cap} introuvable, rien n'a été changé.");
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Turbo Tank : vérification impossible ({e.Message}).");
                return instructions;
            }

            return codes;
        }

        /// <summary>
        /// Returns the position of the first instruction that is the maximum and sits back
        /// instructions after a turboBoosts load, or -1.
        /// </summary>
        private static int FindMax(List<CodeInstruction> codes, int start, bool isFloat)
        {
            // Gap between the turboBoosts load and the maximum: 3 instructions in the int pattern,
            // 2 in the float one, so with the load at 10 the int maximum is looked for at 13.
            int back = isFloat ? 2 : 3;
            // Starting at back or later keeps i − back from going negative.
            for (int i = Math.Max(start, back); i < codes.Count; i++)
            {
                if (codes[i - back].opcode != OpCodes.Ldfld || !Equals(codes[i - back].operand, _turboBoosts))
                {
                    continue;
                }

                CodeInstruction ci = codes[i];
                if (isFloat
                    ? (ci.opcode == OpCodes.Ldc_R4 && ci.operand is float f && f == 5f) || (ci.opcode == OpCodes.Call && Equals(ci.operand, _brbDivisor))
                    : IsIntFive(ci) || (ci.opcode == OpCodes.Ldsfld && Equals(ci.operand, _brbMax)))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Accepts the three encodings of the integer constant 5.
        /// </summary>
        private static bool IsIntFive(CodeInstruction ci)
        {
            return ci.opcode == OpCodes.Ldc_I4_5
                   || (ci.opcode == OpCodes.Ldc_I4_S && ci.operand is sbyte s && s == 5)
                   || (ci.opcode == OpCodes.Ldc_I4 && ci.operand is int n && n == 5);
        }

        /// <summary>
        /// An index past the end counts as no call; callers pass maxIdx + 1, which is never
        /// negative.
        /// </summary>
        private static bool IsCallTo(List<CodeInstruction> codes, int i, MethodInfo m)
        {
            return i < codes.Count && codes[i].opcode == OpCodes.Call && Equals(codes[i].operand, m);
        }
    }
}
