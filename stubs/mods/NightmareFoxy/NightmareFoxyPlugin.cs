// Stand-in for the NightmareFoxy mod (not the mod itself): its plugin class, which binds the mod's
// settings at load (the local config, also the live one until a host's values arrive).
using BepInEx;
using BepInEx.Logging;

namespace NightmareFoxyLC
{
    [BepInPlugin("Xilef992.NightmareFoxy", "NightmareFoxy", "1.0.0")]
    public class NightmareFoxyPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            Configurations.Config.Default = new Configurations.Config(Config);
            Configurations.Config.Instance = Configurations.Config.Default;
        }
    }
}
