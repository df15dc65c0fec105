// Stand-in for the loaforcsSoundAPI mod (not the mod itself): its postfix on
// RoundManager.GenerateNewFloor, which records the interior for the interior conditions. It looks
// the interior up through a RoundManager list that v81 no longer has, so on v81 it throws (out of
// GenerateNewFloor) before recording anything.
using HarmonyLib;

namespace loaforcsSoundAPI.LethalCompany.Patches
{
    [HarmonyPatch(typeof(RoundManager))]
    public static class RoundManagerPatch
    {
        public static string DungeonName;

        [HarmonyPostfix]
        [HarmonyPatch("GenerateNewFloor")]
        public static void Reporting(RoundManager __instance)
        {
            var flows = (System.Array)AccessTools.Field(typeof(RoundManager), "dungeonFlowTypes").GetValue(__instance);
            DungeonName = flows.GetValue(__instance.currentDungeonType).ToString();
        }
    }
}
