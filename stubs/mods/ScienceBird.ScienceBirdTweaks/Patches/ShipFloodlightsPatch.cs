// Stand-in for the ScienceBirdTweaks mod (not the mod itself): the ship gets its floodlight
// controller once, at the ship's start; the static spinnerAdded flag is never lowered, so after a
// return to the menu or a reconnection the new ship gets none.
using ScienceBirdTweaks.Scripts;

namespace ScienceBirdTweaks.Patches
{
    public static class ShipFloodlightsPatch
    {
        public static bool spinnerAdded;

        public static void AddSpinner(StartOfRound __instance)
        {
            if (spinnerAdded)
                return;
            __instance.gameObject.AddComponent<ShipFloodlightController>();
            spinnerAdded = true;
        }
    }
}
