// Stand-in for the GeneralImprovements mod (not the mod itself): its plugin and the two monitor
// settings that decide the ship's monitor layout ("extra monitors" needs both).
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace GeneralImprovements
{
    [BepInPlugin("GeneralImprovements", "GeneralImprovements", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource MLS;

        public static ConfigEntry<bool> UseBetterMonitors { get; private set; }
        public static ConfigEntry<bool> AddMoreBetterMonitors { get; private set; }

        private void Awake()
        {
            MLS = Logger;
            UseBetterMonitors = Config.Bind("Ship", "UseBetterMonitors", true, "Replaces the ship's monitors with the improved ones.");
            AddMoreBetterMonitors = Config.Bind("Ship", "AddMoreBetterMonitors", true, "Adds extra monitors (needs UseBetterMonitors).");
        }
    }
}
