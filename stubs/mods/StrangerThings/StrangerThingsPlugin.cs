// Stand-in for the Stranger Things mod (not the mod itself): its plugin, which puts its
// RoundManager patch in place when it loads.
using BepInEx;
using HarmonyLib;
using StrangerThings.Patches;

namespace StrangerThings
{
    [BepInPlugin("Lega.StrangerThings", "Stranger Things", "1.0.0")]
    public class StrangerThingsPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony("Lega.StrangerThings");
            harmony.Patch(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel)),
                postfix: new HarmonyMethod(typeof(RoundManagerPatch), nameof(RoundManagerPatch.SpawnScrapInLevelPostfix)));
        }
    }
}
