// Stand-in for the FairerFireExits mod (not the mod itself): its plugin, which resets the mod's
// fire-exit state when the local player leaves a game (a postfix on the game's Disconnect) and
// keeps the interior's deepest fire exit (a prefix on DunGen's global-prop pass).
using BepInEx;
using FairerFireExits.Patches;
using HarmonyLib;

namespace FairerFireExits
{
    [BepInPlugin("OreoM.FairerFireExits", "FairerFireExits", "1.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("OreoM.FairerFireExits").Patch(AccessTools.Method(typeof(GameNetworkManager), "Disconnect"),
                postfix: new HarmonyMethod(typeof(DungeonGeneratorHelper), nameof(DungeonGeneratorHelper.ClearFireExits)));
            new Harmony("OreoM.FairerFireExits").Patch(AccessTools.Method(typeof(DunGen.DungeonGenerator), "ProcessGlobalProps"),
                prefix: new HarmonyMethod(typeof(ProcessGlobalPropsPatch), nameof(ProcessGlobalPropsPatch.Prefix)));
        }
    }
}
