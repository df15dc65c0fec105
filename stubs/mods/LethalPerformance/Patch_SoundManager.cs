// Stand-in for the LethalPerformance mod (not the mod itself): it bypasses the pitch effect of a
// player's voice group while that player's pitch is normal, and decides that on the game's own
// value (SoundManager.playerVoicePitches), not on the mixer: a pitch set on the mixer by another
// mod (Little Company's shrunk players) is bypassed too.
using LethalPerformance.Audio;
using UnityEngine;
using UnityEngine.Audio;

namespace LethalPerformance.Patches
{
    public static class Patch_SoundManager
    {
        public static AudioMixerGroup[] s_VoiceGroups;
        public static bool[] s_VoiceBypass;

        // When the game's sound starts: the players' voice groups, then the bypass of each one
        // decided (forced) once.
        public static void Init(SoundManager soundManager)
        {
            s_VoiceGroups = soundManager.playerVoiceMixers;
            s_VoiceBypass = new bool[s_VoiceGroups.Length];
            ApplyVoiceBypass(soundManager, true);
        }

        public static void ApplyVoiceBypass(SoundManager soundManager, bool force)
        {
            for (int i = 0; i < s_VoiceGroups.Length; i++)
            {
                bool bypass = Mathf.Abs(soundManager.playerVoicePitches[i] - 1f) < 0.01f;
                if (!force && bypass == s_VoiceBypass[i]) continue;
                if (UnityAudioMixerNative.TrySetEffectBypass(s_VoiceGroups[i], MixerEffect.PitchShifter, bypass))
                    s_VoiceBypass[i] = bypass;
            }
        }
    }
}
