// Stand-in for the YPlay Boombox mod (not the mod itself): its plugin, which patches the game's
// Disconnect with the mod's prefix in Awake.
using BepInEx;
using HarmonyLib;
using YPlay.patches;

namespace YPlay
{
    [BepInPlugin("YPlay", "YPlay Boombox", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("YPlay").Patch(AccessTools.Method(typeof(GameNetworkManager), "Disconnect"),
                prefix: new HarmonyMethod(typeof(GameNetworkManagerPatch), nameof(GameNetworkManagerPatch.DisconnectPrefix)));
        }
    }
}
