// Stand-in for the SolidLib mod (not the mod itself, version 1.3.x): its prefix on
// SoundManager.PlayRandomOutsideMusic plays the moon's own music instead of the game's. In the
// evening it draws the track's number in the evening list but takes the track from the day list.
using HarmonyLib;
using SolidLib.Components;
using UnityEngine;

namespace SolidLib.Patches
{
    public static class SoundManager_Patch
    {
        public static bool SPlayRandomOutsideMusic_Prefix(SoundManager __instance, bool eveningMusic)
        {
            Traverse timer = Traverse.Create(__instance).Field("timeSincePlayingLastMusic");
            if (timer.GetValue<float>() <= 200f) return true;
            API_MoonMusic moonMusic = Object.FindAnyObjectByType<API_MoonMusic>();
            if (moonMusic == null) return true;
            AudioClip[] cues = eveningMusic ? moonMusic.ambientEveningCues : moonMusic.ambientDayCues;
            if (cues.Length == 0) return false;
            __instance.musicSource.clip = moonMusic.ambientDayCues[Random.Range(0, cues.Length)];
            __instance.musicSource.Play();
            __instance.playingOutsideMusic = true;
            timer.SetValue(0f);
            return false;
        }
    }
}
