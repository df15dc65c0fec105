// Stand-in for the LittleCompany mod (not the mod itself): its MoreCompany audio compatibility. It
// collects the players' voice mixer groups once and keeps them; they come from an asset bundle
// that is destroyed after a trip to a moon and back. UpdateVoicePitch, called for an arriving
// player until it succeeds, then uses a destroyed group and fails on every call.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace LittleCompany.compatibility
{
    public static class MoreCompanyAudioCompatibility
    {
        public static List<AudioMixerGroup> voiceMixerGroups = new List<AudioMixerGroup>();

        // Sets the pitch of the voice group named "VoicePlayer<playerId>".
        public static void UpdateVoicePitch(int playerId, float pitch)
        {
            foreach (AudioMixerGroup group in voiceMixerGroups)
            {
                if (group == null)
                {
                    throw new MissingReferenceException("The object of type 'AudioMixerGroup' has been destroyed but you are still trying to access it.");
                }
                if (group.name == "VoicePlayer" + playerId)
                {
                    group.audioMixer.SetFloat("Pitch", pitch);
                }
            }
        }
    }
}
