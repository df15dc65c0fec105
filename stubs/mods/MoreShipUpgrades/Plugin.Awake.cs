// Stand-in for the Lategame Upgrades mod (not the mod itself): its plugin puts its scrap patch in
// place when it loads.
using HarmonyLib;
using MoreShipUpgrades.Patches.RoundCore;

namespace MoreShipUpgrades
{
    public partial class Plugin
    {
        private void Awake()
        {
            var harmony = new Harmony("LategameUpgrades");
            harmony.Patch(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel)),
                transpiler: new HarmonyMethod(typeof(RoundManagerPatcher), nameof(RoundManagerPatcher.SpawnScrapInLevelTranspiler)));
        }
    }
}
