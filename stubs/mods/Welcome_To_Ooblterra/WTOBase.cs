// Stand-in for the Welcome To Ooblterra mod (not the mod itself): its plugin class. It tells
// whether the current moon is Ooblterra, and applies its Harmony patches in Awake.
using BepInEx;
using HarmonyLib;
using Welcome_To_Ooblterra.Patches;

namespace Welcome_To_Ooblterra
{
    [BepInPlugin("WelcomeToOoblterra", "Welcome To Ooblterra", "1.2.0")]
    public partial class WTOBase : BaseUnityPlugin
    {
        public const string MoonName = "523 Ooblterra";

        private void Awake()
        {
            var harmony = new Harmony("WelcomeToOoblterra");
            harmony.Patch(AccessTools.Method(typeof(SoundManager), "PlayRandomOutsideMusic"),
                prefix: new HarmonyMethod(typeof(SoundManagerPatch), nameof(SoundManagerPatch.ClearVanillaDayMusic)));
        }

        public static bool IsOnOoblterra()
        {
            StartOfRound round = StartOfRound.Instance;
            return round != null && round.currentLevel != null && round.currentLevel.PlanetName == MoonName;
        }
    }
}
