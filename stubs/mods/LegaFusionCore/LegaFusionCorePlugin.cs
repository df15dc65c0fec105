// Stand-in for the LegaFusionCore mod (not the mod itself): its plugin, which puts its
// RoundManager patch in place when it loads.
using BepInEx;
using HarmonyLib;
using LegaFusionCore.Patches;

namespace LegaFusionCore
{
    [BepInPlugin("Lega.LegaFusionCore", "LegaFusionCore", "1.0.0")]
    public class LegaFusionCorePlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony("Lega.LegaFusionCore");
            harmony.Patch(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel)),
                postfix: new HarmonyMethod(typeof(RoundManagerPatch), nameof(RoundManagerPatch.SpawnScrapInLevelPostfix)));
        }
    }
}
