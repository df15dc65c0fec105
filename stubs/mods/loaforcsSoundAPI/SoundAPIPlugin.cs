// Stand-in for the loaforcsSoundAPI mod (not the mod itself): its plugin, which applies its
// RoundManager patch (the interior report after a floor is generated).
using BepInEx;
using HarmonyLib;
using loaforcsSoundAPI.LethalCompany.Patches;

namespace loaforcsSoundAPI
{
    // The GUID sorts before PeldaRex's, so the mod is loaded when PeldaRex's immediate fixes run.
    [BepInPlugin("LoaforcsSoundAPI", "SoundAPI", "2.0.0")]
    public partial class SoundAPIPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("loaforcsSoundAPI").CreateClassProcessor(typeof(RoundManagerPatch)).Patch();
        }
    }
}
