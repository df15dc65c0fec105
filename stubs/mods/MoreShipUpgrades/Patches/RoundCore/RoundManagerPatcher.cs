// Stand-in for the Lategame Upgrades mod (not the mod itself): its upgrades may raise the moon's
// maximum scrap count and the items' maximum value, so its transpiler passes each of these bounds
// through its own static int(int) call, right before SpawnScrapInLevel's Random.Next.
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace MoreShipUpgrades.Patches.RoundCore
{
    public static class RoundManagerPatcher
    {
        // Extra scrap count and value bounds given by the upgrades bought (none by default).
        public static int extraMaxScrap;
        public static int extraMaxValue;

        public static int IncreaseMaxScrap(int max) => max + extraMaxScrap;
        public static int IncreaseMaxValue(int max) => max + extraMaxValue;

        public static IEnumerable<CodeInstruction> SpawnScrapInLevelTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo maxScrap = AccessTools.Field(typeof(SelectableLevel), nameof(SelectableLevel.maxScrap));
            FieldInfo maxValue = AccessTools.Field(typeof(Item), nameof(Item.maxValue));
            foreach (CodeInstruction ci in instructions)
            {
                yield return ci;
                if (ci.opcode == OpCodes.Ldfld && Equals(ci.operand, maxScrap))
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(RoundManagerPatcher), nameof(IncreaseMaxScrap)));
                else if (ci.opcode == OpCodes.Ldfld && Equals(ci.operand, maxValue))
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(RoundManagerPatcher), nameof(IncreaseMaxValue)));
            }
        }
    }
}
