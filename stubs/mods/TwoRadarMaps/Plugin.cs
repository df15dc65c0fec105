// Stand-in for the TwoRadarMaps mod (not the mod itself): its plugin class, which the fix checks
// for. When a terminal starts, the mod adds its second radar screen to it: a ManualCameraRenderer
// without glass of its own (drawn on the terminal's screen), added after the terminal's
// NetworkObject has listed its behaviours, so Netcode does not know it.
using BepInEx;
using HarmonyLib;

namespace TwoRadarMaps
{
    [BepInPlugin("TwoRadarMaps", "TwoRadarMaps", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("TwoRadarMaps").Patch(AccessTools.Method(typeof(Terminal), "Start"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(AddTerminalRadar)));
        }

        private static void AddTerminalRadar(Terminal __instance)
        {
            __instance.gameObject.AddComponent<ManualCameraRenderer>();
        }
    }
}
