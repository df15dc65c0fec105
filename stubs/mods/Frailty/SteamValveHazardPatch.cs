// Stand-in for the Frailty mod (not the mod itself): a burst steam valve gives off gas (damage,
// blindness) around it every frame. It looks only at valveHasBurst, which the game leaves set on a
// repaired valve: the gas never stops.
namespace Frailty.Patches
{
    public static partial class SteamValveHazardPatch
    {
        // Frames of gas given off, all valves together.
        public static int gasFrames;

        public static void UpdatePostfix(SteamValveHazard __instance)
        {
            if (__instance.valveHasBurst) gasFrames++;
        }
    }
}
