using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // Motion Tracker V3 : MotionTrackerScript.Update règle la hauteur du bip d'après la distance du
    // monstre (MotionTrackerMaxPitch de près, MotionTrackerMinPitch de loin) mais le joue toujours au
    // volume du mod. Son AudioSource.PlayOneShot(clip, volume) devient PlayScaled : le volume monte
    // avec la hauteur, du volume du mod au loin jusqu'à CloseVolume tout près (même courbe que
    // PulseRadarScreen). Chez chaque joueur.
    internal static class MotionTrackerProximityVolumeFix
    {
        // Set by Plugin from [MotionTracker] PingVolumeWhenClose (0 to 1); read by PulseRadarScreen.
        internal static float CloseVolume = 1f;

        private static FieldInfo _minPitch, _maxPitch; // MotionTrackerConfig, static floats
        private static int _replaced;
        private static bool _told;

        internal static bool Apply(Harmony h)
        {
            Type script = TypeIndex.Find("MotionTracker.Patches.MotionTrackerScript");
            Type config = TypeIndex.Find("MotionTrackerConfig");
            MethodInfo update = script != null ? AccessTools.Method(script, "Update") : null;
            _minPitch = config != null ? AccessTools.Field(config, "MotionTrackerMinPitch") : null;
            _maxPitch = config != null ? AccessTools.Field(config, "MotionTrackerMaxPitch") : null;
            if (update == null || _minPitch == null || _maxPitch == null)
            {
                return false;
            }
            _replaced = 0;
            h.Patch(update, transpiler: new HarmonyMethod(typeof(MotionTrackerProximityVolumeFix), nameof(Transpiler)));
            // Set during Patch: no PlayOneShot(clip, volume) in Update means the code has changed.
            return _replaced > 0;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo play = AccessTools.Method(typeof(AudioSource), "PlayOneShot", new[] { typeof(AudioClip), typeof(float) });
            MethodInfo scaled = AccessTools.Method(typeof(MotionTrackerProximityVolumeFix), nameof(PlayScaled));
            var list = new List<CodeInstruction>(instructions);
            int count = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Calls(play))
                {
                    // (source, clip, volume) stay on the stack and nothing is pushed back, as before.
                    list[i] = new CodeInstruction(OpCodes.Call, scaled) { labels = list[i].labels, blocks = list[i].blocks };
                    count++;
                }
            }
            _replaced = count;
            if (count == 0)
            {
                Plugin.Log.LogWarning("Motion Tracker : bip (PlayOneShot) introuvable dans Update ; volume inchangé.");
            }
            return list;
        }

        public static void PlayScaled(AudioSource source, AudioClip clip, float volume)
        {
            float vol = volume;
            try
            {
                float minP = (float)_minPitch.GetValue(null);
                float maxP = (float)_maxPitch.GetValue(null);
                // Closeness (0 far, 1 close) read back from the pitch the mod has just set. Without
                // a pitch span the volume stays the mod's.
                float near = maxP > minP ? Mathf.InverseLerp(minP, maxP, source.pitch) : 0f;
                vol = Mathf.Clamp01(Mathf.Lerp(volume, Mathf.Max(volume, CloseVolume), near));
                if (!_told && near > 0f)
                {
                    _told = true;
                    Plugin.Log.LogInfo("Motion Tracker : 1er bip plus fort de près : hauteur " + source.pitch.ToString("0.00") + ", volume " + vol.ToString("0.00") + " (réglé dans le mod : " + volume.ToString("0.00") + ").");
                }
            }
            catch (Exception)
            {
                vol = volume;
            }
            // A null source throws here exactly as the original call would.
            source.PlayOneShot(clip, vol);
        }
    }
}
