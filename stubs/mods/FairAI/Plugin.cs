// Stand-in for the FairAI mod (not the mod itself): its plugin class and its settings. Can and
// CanMob answer from the settings by walking the whole list of entries on every call (done each
// frame by the turrets, mines and Boombas). It looks for Lategame Upgrades' Rubber Boots under an
// assembly name that does not exist, so rubberBootsType stays null and its quicksand and water code
// ignores the boots. Its quicksand and water code replaces the game's (QuickSandPatch, applied in
// Awake).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using FairAI.Patches;
using HarmonyLib;

namespace FairAI
{
    [BepInPlugin("FairAI", "FairAI", "1.5.2")]
    public partial class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance;
        public static Type rubberBootsType;

        private readonly List<ConfigEntry<bool>> _settings = new List<ConfigEntry<bool>>();

        private void Awake()
        {
            Instance = this;
            _settings.Add(Config.Bind("Boomba", "BoombaAllMobs", true, "Every monster sets off a Boomba."));
            _settings.Add(Config.Bind("Boomba", "Flowerman.Boomba", true, "The Bracken sets off a Boomba."));
            _settings.Add(Config.Bind("Turret", "TurretAllMobs", true, "Turrets shoot every monster."));
            rubberBootsType = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "MoreShipUpgrades.LGU")
                ?.GetType("MoreShipUpgrades.UpgradeComponents.TierUpgrades.Player.RubberBoots");
            if (rubberBootsType == null) Logger.LogWarning("MoreShipUpgrades assembly not found");
            var harmony = new Harmony("FairAI");
            harmony.Patch(AccessTools.Method(typeof(QuicksandTrigger), "OnTriggerEnter"),
                prefix: new HarmonyMethod(typeof(QuickSandPatch), nameof(QuickSandPatch.OnTriggerEnterPrefix)));
            harmony.Patch(AccessTools.Method(typeof(QuicksandTrigger), "OnExit"),
                prefix: new HarmonyMethod(typeof(QuickSandPatch), nameof(QuickSandPatch.OnExitPrefix)));
        }

        // The setting of that name; false when there is none.
        public static bool Can(string name)
        {
            foreach (ConfigEntry<bool> entry in Instance._settings)
            {
                if (entry.Definition.Key == name) return entry.Value;
            }
            return false;
        }

        // The general setting, else the one of this monster for that kind of thing ("Flowerman" +
        // ".Boomba").
        public static bool CanMob(string setting, string mob, string name)
        {
            return Can(setting) || Can(name + mob);
        }
    }
}
