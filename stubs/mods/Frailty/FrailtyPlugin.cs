// Stand-in for the Frailty mod (not the mod itself): its plugin, which applies its patches under
// its own Harmony id.
using BepInEx;
using Frailty.Patches;
using HarmonyLib;

namespace Frailty
{
    [BepInPlugin("Chaos.Frailty", "Frailty", "1.0.0")]
    public partial class FrailtyPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("Chaos.Frailty").Patch(AccessTools.Method(typeof(SteamValveHazard), "Update"),
                postfix: new HarmonyMethod(typeof(SteamValveHazardPatch), nameof(SteamValveHazardPatch.UpdatePostfix)));
        }
    }
}
