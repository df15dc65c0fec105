// Stand-in for the ScienceBirdTweaks mod (not the mod itself): its plugin first puts its
// SelfSortingStorage compatibility in place, then the rest of its patches (the ship floodlights).
// An exception from the compatibility stops its Awake there: the rest of the mod never loads.
using BepInEx;
using HarmonyLib;
using ScienceBirdTweaks.ModPatches;
using ScienceBirdTweaks.Patches;

namespace ScienceBirdTweaks
{
    [BepInPlugin("ScienceBird.ScienceBirdTweaks", "ScienceBirdTweaks", "4.2.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        internal static Harmony Harmony = new Harmony("ScienceBird.ScienceBirdTweaks");

        private void Awake()
        {
            SSSPatches.DoPatching();
            Harmony.Patch(AccessTools.Method(typeof(StartOfRound), "Start"),
                postfix: new HarmonyMethod(typeof(ShipFloodlightsPatch), nameof(ShipFloodlightsPatch.AddSpinner)));
        }
    }
}
