// Stand-in for the FacilityMeltdown mod (not the mod itself): the meltdown sequence. Once started,
// the timer runs down, shockwaves pass (their own 3D sound, at the mod's level), and at 0 the
// explosion prefab is spawned with its 3D sound: heard only near the facility, not from the ship.
using UnityEngine;

namespace FacilityMeltdown.MeltdownSequence.Behaviours
{
    public class MeltdownHandler : MonoBehaviour
    {
        public static MeltdownHandler Instance { get; private set; }

        public bool meltdownStarted;
        public float meltdownTimer;
        public GameObject explosion;
        public GameObject shockwave;
        public AudioSource meltdownMusic;

        private void Awake()
        {
            Instance = this;
            meltdownTimer = MeltdownPlugin.config.MeltdownTime;
        }

        private void Update()
        {
            if (!meltdownStarted || explosion != null) return;
            meltdownTimer -= Time.deltaTime;
            if (meltdownTimer <= 0f && MeltdownPlugin.assets.facilityExplosionPrefab != null)
                explosion = Instantiate(MeltdownPlugin.assets.facilityExplosionPrefab);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
