// Stand-in for the loaforcsSoundAPI mod (not the mod itself): what the mod keeps per AudioSource:
// whether it may replace its clips, the clip the game asked for and the replacement playing.
using System.Collections.Generic;
using loaforcsSoundAPI.SoundPacks.Data;
using UnityEngine;

namespace loaforcsSoundAPI.Core
{
    public class AudioSourceAdditionalData
    {
        private static readonly Dictionary<AudioSource, AudioSourceAdditionalData> s_Data = new Dictionary<AudioSource, AudioSourceAdditionalData>();

        public bool DisableReplacing { get; set; }
        public AudioClip RealClip { get; set; }
        public SoundReplacementGroup ReplacedWith { get; set; }

        public static AudioSourceAdditionalData GetOrCreate(AudioSource source)
        {
            if (!s_Data.TryGetValue(source, out AudioSourceAdditionalData data))
            {
                data = new AudioSourceAdditionalData();
                s_Data[source] = data;
            }
            return data;
        }
    }
}
