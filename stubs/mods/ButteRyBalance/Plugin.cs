// Stand-in for the ButteRyBalance mod (not the mod itself): its plugin, which loads after Lategame
// Upgrades and puts its transpilers in place (the scrap draws of RoundManager.SpawnScrapInLevel,
// the Cruiser's turbo maximum in VehicleController.AddTurboBoost and ReactToDamage).
using BepInEx;
using ButteRyBalance.Patches;
using ButteRyBalance.Patches.Objects;
using HarmonyLib;

namespace ButteRyBalance
{
    [BepInPlugin("ButteRyBalance", "ButteRyBalance", "1.2.0")]
    [BepInDependency("LategameUpgrades", BepInDependency.DependencyFlags.SoftDependency)]
    public partial class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony("ButteRyBalance");
            harmony.Patch(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel)),
                transpiler: new HarmonyMethod(typeof(RoundManagerPatches), nameof(RoundManagerPatches.RoundManager_Trans_SpawnScrapInLevel)));
            harmony.Patch(AccessTools.Method(typeof(VehicleController), nameof(VehicleController.AddTurboBoost)),
                transpiler: new HarmonyMethod(typeof(VehicleControllerPatches), nameof(VehicleControllerPatches.VehicleController_Trans_AddTurboBoost)));
            harmony.Patch(AccessTools.Method(typeof(VehicleController), nameof(VehicleController.ReactToDamage)),
                transpiler: new HarmonyMethod(typeof(VehicleControllerPatches), nameof(VehicleControllerPatches.VehicleController_Trans_ReactToDamage)));
        }
    }
}
