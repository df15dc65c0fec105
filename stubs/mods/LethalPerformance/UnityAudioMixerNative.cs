// Stand-in for the LethalPerformance mod (not the mod itself): switches an effect of a mixer group
// on or off through the engine's native mixer, and reads that switch back. The stand-in keeps each
// group's switches itself, where the mod writes the engine's memory; a missing (or destroyed) group
// is refused.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace LethalPerformance.Audio
{
    public enum MixerEffect
    {
        PitchShifter = 0,
    }

    public static class UnityAudioMixerNative
    {
        private static readonly Dictionary<(AudioMixerGroup, MixerEffect), bool> s_Bypass = new Dictionary<(AudioMixerGroup, MixerEffect), bool>();

        public static bool TrySetEffectBypass(AudioMixerGroup group, MixerEffect effect, bool bypass)
        {
            if (group == null) return false;
            s_Bypass[(group, effect)] = bypass;
            return true;
        }

        // An effect never switched is on (not bypassed), as the mixer asset leaves it.
        public static bool TryGetEffectBypass(AudioMixerGroup group, MixerEffect effect, out bool bypass)
        {
            bypass = false;
            if (group == null) return false;
            s_Bypass.TryGetValue((group, effect), out bypass);
            return true;
        }
    }
}
