// Stand-in for HarmonyX (shipped with BepInEx 5 as 0Harmony.dll): the one HarmonyX member src/ calls
// that Lib.Harmony lacks. UnpatchSelf removes every patch owned by this instance's id.
namespace HarmonyLib
{
    public static class HarmonyXCompat
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
