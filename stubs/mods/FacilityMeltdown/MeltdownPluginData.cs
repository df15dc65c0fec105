// Stand-in for the FacilityMeltdown mod (not the mod itself): its loaded assets (the meltdown
// music, the explosion prefab) and its settings, held by the plugin.
using UnityEngine;

namespace FacilityMeltdown
{
    public partial class MeltdownPlugin
    {
        public static MeltdownAssets assets { get; internal set; } = new MeltdownAssets();
        public static MeltdownConfig config { get; internal set; } = new MeltdownConfig();
        public static MeltdownClientConfig clientConfig { get; internal set; } = new MeltdownClientConfig();
    }

    public class MeltdownAssets
    {
        public AudioClip defaultMusic { get; set; }
        public GameObject facilityExplosionPrefab { get; set; }
    }

    public class MeltdownConfig
    {
        // Seconds from the apparatus being pulled to the explosion.
        public int MeltdownTime { get; set; } = 120;
    }

    public class MeltdownClientConfig
    {
        // 0-100.
        public int MusicVolume { get; set; } = 100;
    }
}
