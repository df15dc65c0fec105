// Stand-in for the DawnLib mod (not the mod itself): a component playing a random ambient sound from
// its source, then waiting before the next one. Fault included: it plays even when its source is
// off (disabled component or inactive object: Unity's "Can not play a disabled audio source").
using UnityEngine;

namespace Dawn.Utils
{
    public partial class AmbientNoisePlayer : MonoBehaviour
    {
        public AudioSource _ambientAudioSource;
        public AudioClip[] ambientClips = new AudioClip[0];
        public float minWait = 10f;
        // Seconds left before the next ambient sound.
        public float ambientTimer;

        public void PlayRandomAmbientSound()
        {
            if (ambientClips.Length > 0) _ambientAudioSource.clip = ambientClips[Random.Range(0, ambientClips.Length)];
            _ambientAudioSource.Play();
            ResetAmbientTimer();
        }

        public void ResetAmbientTimer()
        {
            ambientTimer = minWait;
        }
    }
}
