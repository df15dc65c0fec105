// Stand-in for the Lategame Company Cruiser Upgrades mod (not the mod itself): its plugin puts its
// Cruiser transpilers in place when it loads, after the other mods' ones (low priority), and
// registers its upgrade with Lategame Upgrades.
using HarmonyLib;
using LategameCompanyCruiserUpgrades.Patches;
using MoreShipUpgrades.Managers;

namespace LategameCompanyCruiserUpgrades
{
    public partial class Plugin
    {
        private void Awake()
        {
            var harmony = new Harmony("LategameCompanyCruiserUpgrades");
            harmony.Patch(AccessTools.Method(typeof(VehicleController), nameof(VehicleController.AddTurboBoost)),
                transpiler: new HarmonyMethod(typeof(VehicleControllerPatcher), nameof(VehicleControllerPatcher.AddTurboBoostTranspiler)) { priority = Priority.Low });
            harmony.Patch(AccessTools.Method(typeof(VehicleController), nameof(VehicleController.ReactToDamage)),
                transpiler: new HarmonyMethod(typeof(VehicleControllerPatcher), nameof(VehicleControllerPatcher.ReactToDamageTranspiler)) { priority = Priority.Low });
            LguStore.RegisteredUpgrades.Add("Turbo Tank");
        }
    }
}
