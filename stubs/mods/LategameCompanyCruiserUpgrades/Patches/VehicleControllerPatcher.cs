// Stand-in for the Lategame Company Cruiser Upgrades mod (not the mod itself): the Turbo Tank
// upgrade raises the Cruiser's turbo maximum. Its helper looks, from index on, for the game's
// maximum (the 5 after turboBoosts) and puts the upgrade's GetAdditionalTurboCapacity call right
// after it. It only knows the game's 5: once ButteRyBalance has put its own maximum there, nothing
// is found and the upgrade gives no extra turbo.
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using LategameCompanyCruiserUpgrades.Upgrades.TierUpgrades;

namespace LategameCompanyCruiserUpgrades.Patches
{
    public static class VehicleControllerPatcher
    {
        public static IEnumerable<CodeInstruction> AddTurboBoostTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = new List<CodeInstruction>(instructions);
            int index = 0;
            IncreaseTurboCapacityTranspile(ref index, ref codes, false);
            return codes;
        }

        public static IEnumerable<CodeInstruction> ReactToDamageTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = new List<CodeInstruction>(instructions);
            int index = 0;
            IncreaseTurboCapacityTranspile(ref index, ref codes, true);
            return codes;
        }

        public static void IncreaseTurboCapacityTranspile(ref int index, ref List<CodeInstruction> codes, bool isFloat)
        {
            FieldInfo turbo = AccessTools.Field(typeof(VehicleController), nameof(VehicleController.turboBoosts));
            MethodInfo add = AccessTools.Method(typeof(TurboTank), nameof(TurboTank.GetAdditionalTurboCapacity), new[] { isFloat ? typeof(float) : typeof(int) });
            bool seenTurbo = false;
            for (; index < codes.Count; index++)
            {
                CodeInstruction ci = codes[index];
                if (ci.opcode == OpCodes.Ldfld && Equals(ci.operand, turbo))
                    seenTurbo = true;
                else if (seenTurbo && (isFloat ? ci.opcode == OpCodes.Ldc_R4 && ci.operand is float f && f == 5f : ci.opcode == OpCodes.Ldc_I4_5))
                {
                    index++;
                    codes.Insert(index, new CodeInstruction(OpCodes.Call, add));
                    return;
                }
            }
        }
    }
}
