// Stand-in for the ButteRyBalance mod (not the mod itself): the Cruiser holds 4 turbos instead of
// 5. Its transpilers put its own maximum in place of the game's 5: the static turboBoosts in
// AddTurboBoost, GetTurboDivisor() in ReactToDamage.
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace ButteRyBalance.Patches.Objects
{
    public static class VehicleControllerPatches
    {
        public static int turboBoosts = 4;

        public static float GetTurboDivisor()
        {
            return turboBoosts;
        }

        public static IEnumerable<CodeInstruction> VehicleController_Trans_AddTurboBoost(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction ci in instructions)
            {
                if (ci.opcode == OpCodes.Ldc_I4_5)
                {
                    ci.opcode = OpCodes.Ldsfld;
                    ci.operand = AccessTools.Field(typeof(VehicleControllerPatches), nameof(turboBoosts));
                }
                yield return ci;
            }
        }

        public static IEnumerable<CodeInstruction> VehicleController_Trans_ReactToDamage(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction ci in instructions)
            {
                if (ci.opcode == OpCodes.Ldc_R4 && ci.operand is float f && f == 5f)
                {
                    ci.opcode = OpCodes.Call;
                    ci.operand = AccessTools.Method(typeof(VehicleControllerPatches), nameof(GetTurboDivisor));
                }
                yield return ci;
            }
        }
    }
}
