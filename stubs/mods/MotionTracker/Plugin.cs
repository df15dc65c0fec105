// Stand-in for the Motion Tracker V3 mod (not the mod itself): its plugin class, which loads the
// tracker's beep.
using BepInEx;
using MotionTracker.Patches;
using UnityEngine;

namespace MotionTracker
{
    [BepInPlugin("MotionTrackerV3", "Motion Tracker V3", "3.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            MotionTrackerScript.trackerBlipClip = AudioClip.Create("TrackerBlip", 4410, 1, 44100, false);
        }
    }
}
