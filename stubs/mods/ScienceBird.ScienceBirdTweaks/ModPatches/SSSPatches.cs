// Stand-in for the ScienceBirdTweaks mod (not the mod itself): its compatibility with
// SelfSortingStorage patches a method that SelfSortingStorage no longer has
// (ResetSmartCupboardIfAllDeads); Harmony refuses the missing method with "Null method for
// ScienceBird.ScienceBirdTweaks".
using System;
using HarmonyLib;

namespace ScienceBirdTweaks.ModPatches
{
    public static class SSSPatches
    {
        public static void DoPatching()
        {
            Type smartCupboard = AccessTools.TypeByName("SelfSortingStorage.Cupboard.SmartCupboard");
            Plugin.Harmony.Patch(smartCupboard == null ? null : AccessTools.Method(smartCupboard, "ResetSmartCupboardIfAllDeads"),
                postfix: new HarmonyMethod(typeof(SSSPatches), nameof(ResetPostfix)));
        }

        private static void ResetPostfix()
        {
        }
    }
}
