// Stand-in for the Diversity Remastered mod (not the mod itself): its plugin's Awake, which puts
// the mod's own Harmony patches on the game (its save on quit, its screen-effects subscription at
// the start of a game).
using DiversityRemastered.Patches;
using HarmonyLib;

namespace DiversityRemastered
{
    public partial class DiversityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony("Chaos.Diversity");
            harmony.Patch(AccessTools.Method(typeof(GameNetworkManager), "SaveGame"),
                prefix: new HarmonyMethod(typeof(GameNetworkManagerPatch), nameof(GameNetworkManagerPatch.SaveGame)));
            harmony.Patch(AccessTools.Method(typeof(StartOfRound), "Start"),
                postfix: new HarmonyMethod(typeof(StartOfRoundPatch), nameof(StartOfRoundPatch.Start)));
        }
    }
}
