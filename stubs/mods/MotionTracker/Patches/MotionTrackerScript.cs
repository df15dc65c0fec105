// Stand-in for the Motion Tracker V3 mod (not the mod itself): the tracker item. While it is on,
// Update scans continuously for contacts around it (Physics.OverlapCapsuleNonAlloc) and beeps for
// each one that moved since the last scan: the beep's pitch follows the contact's distance, its
// volume is always the mod's volume.
using System.Collections.Generic;
using UnityEngine;

namespace MotionTracker.Patches
{
    public partial class MotionTrackerScript : GrabbableObject
    {
        // Layer of the enemies.
        private const int ContactMask = 1 << 19;

        public static AudioClip trackerBlipClip;

        // The screen: its plate, the parent of the blips, the blips, the power light.
        public GameObject baseRadar;
        public GameObject blipParent;
        public List<GameObject> blipPool = new List<GameObject>();
        public GameObject LED;
        // The beeper.
        public AudioSource audioSource;

        private readonly Collider[] contacts = new Collider[32];
        private Dictionary<Collider, Vector3> lastPositions = new Dictionary<Collider, Vector3>();

        public override void Update()
        {
            base.Update();
            if (!isBeingUsed) return;
            Vector3 position = transform.position;
            float range = MotionTrackerConfig.MotionTrackerRange;
            int count = Physics.OverlapCapsuleNonAlloc(position, position + Vector3.up * 2f, range, contacts, ContactMask);
            var seen = new Dictionary<Collider, Vector3>();
            for (int i = 0; i < count; i++)
            {
                Collider contact = contacts[i];
                Vector3 at = contact.transform.position;
                seen[contact] = at;
                if (!lastPositions.TryGetValue(contact, out Vector3 before) || (at - before).sqrMagnitude < 0.0001f) continue;
                float distance = Vector3.Distance(position, at);
                audioSource.pitch = Mathf.Lerp(MotionTrackerConfig.MotionTrackerMaxPitch, MotionTrackerConfig.MotionTrackerMinPitch, distance / range);
                audioSource.PlayOneShot(trackerBlipClip, MotionTrackerConfig.MotionTrackerVolume);
            }
            lastPositions = seen;
        }
    }
}
