// Stand-in for the SolidLib mod (not the mod itself): its plugin, which puts its prefix on the
// game's outdoor music.
using BepInEx;
using HarmonyLib;
using SolidLib.Patches;

namespace SolidLib
{
    [BepInPlugin("SolidLib", "SolidLib", "1.3.0")]
    public partial class SolidLibPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("SolidLib").Patch(AccessTools.Method(typeof(SoundManager), "PlayRandomOutsideMusic"),
                prefix: new HarmonyMethod(typeof(SoundManager_Patch), nameof(SoundManager_Patch.SPlayRandomOutsideMusic_Prefix)));
        }
    }
}
