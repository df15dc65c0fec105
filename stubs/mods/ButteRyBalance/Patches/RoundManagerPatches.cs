// Stand-in for the ButteRyBalance mod (not the mod itself): its transpiler of
// RoundManager.SpawnScrapInLevel makes the upper bounds of the scrap draws (maxScrap, maxValue)
// reachable by adding 1 to each. It only knows the vanilla form, the field load right before the
// Random.Next call: once Lategame Upgrades has put its own call between the two, it finds no draw
// and leaves the bounds exclusive.
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ButteRyBalance.Patches
{
    public static class RoundManagerPatches
    {
        public static IEnumerable<CodeInstruction> RoundManager_Trans_SpawnScrapInLevel(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo maxScrap = AccessTools.Field(typeof(SelectableLevel), nameof(SelectableLevel.maxScrap));
            FieldInfo maxValue = AccessTools.Field(typeof(Item), nameof(Item.maxValue));
            MethodInfo next = AccessTools.Method(typeof(System.Random), nameof(System.Random.Next), new[] { typeof(int), typeof(int) });
            var codes = new List<CodeInstruction>(instructions);
            for (int i = codes.Count - 1; i >= 1; i--)
            {
                if (codes[i].opcode == OpCodes.Callvirt && Equals(codes[i].operand, next)
                    && codes[i - 1].opcode == OpCodes.Ldfld
                    && (Equals(codes[i - 1].operand, maxScrap) || Equals(codes[i - 1].operand, maxValue)))
                {
                    codes.InsertRange(i, new[] { new CodeInstruction(OpCodes.Ldc_I4_1), new CodeInstruction(OpCodes.Add) });
                }
            }
            return codes;
        }
    }
}
