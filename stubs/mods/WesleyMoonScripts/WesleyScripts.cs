// Stand-in for the Wesley's Moons mod (not the mod itself): its plugin and its moon-lock setting
// (moons of the campaign stay locked until their tape is played).
using BepInEx;
using BepInEx.Configuration;

namespace WesleyMoonScripts
{
    [BepInPlugin("WesleyMoonScripts", "WesleyMoonScripts", "1.0.0")]
    public partial class WesleyScripts : BaseUnityPlugin
    {
        internal static ConfigEntry<bool> moonLock;

        private void Awake()
        {
            moonLock = Config.Bind("Progression", "LockMoons", true, "Campaign moons stay locked until their tape is played.");
        }

        public static bool ProtectionEnabled() => moonLock == null || moonLock.Value;
    }
}
