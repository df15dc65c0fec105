// Stand-in for the LethalPerformance mod (not the mod itself): switches an effect of a mixer group
// on or off through the engine's native mixer.
using UnityEngine.Audio;

namespace LethalPerformance.Audio
{
    public enum MixerEffect
    {
        PitchShifter = 0,
    }

    public static class UnityAudioMixerNative
    {
        public static bool TrySetEffectBypass(AudioMixerGroup group, MixerEffect effect, bool bypass)
        {
            return group != null;
        }
    }
}
