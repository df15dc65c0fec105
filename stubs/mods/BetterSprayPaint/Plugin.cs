// Stand-in for the BetterSprayPaint mod (not the mod itself): its plugin, which holds the host's
// settings and copies them into the session's network object. The mod does that copy from a
// player's Update only: until then the session's settings are 0.
using BepInEx;
using BepInEx.Configuration;
using BetterSprayPaint.Ngo;
using Unity.Netcode;

namespace BetterSprayPaint
{
    [BepInPlugin("BetterSprayPaint", "BetterSprayPaint", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        public static ConfigEntry<float> MaxSizeSetting;

        private void Awake()
        {
            MaxSizeSetting = Config.Bind("General", "MaxSize", 4f, "Largest paint size.");
        }

        public static void UpdateSessionData()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (SessionData.Instance == null || nm == null || !nm.IsServer) return;
            SessionData.Instance.maxSize.Value = MaxSizeSetting != null ? MaxSizeSetting.Value : 4f;
        }
    }
}
