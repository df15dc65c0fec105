// Stand-in for the Y4NGZ Poltergeist mod (not the mod itself): the enemy and its wall noises, clips
// it leaves unloaded until the first one plays (so that first noise comes late: the clip loads
// first, and sounds a frame later).
using System.Collections;
using BepInEx;
using UnityEngine;

namespace Y4NGZPoltergeist
{
    [BepInPlugin("Y4NGZPoltergeist", "Y4NGZ Poltergeist", "1.0.0")]
    public partial class PoltergeistPlugin : BaseUnityPlugin
    {
    }
}

namespace Y4NGZPoltergeist.AI
{
    public partial class PoltergeistAI : EnemyAI
    {
        public AudioClip[] wallNoises = new AudioClip[0];

        // Going through a wall: a random wall noise on its sound source.
        public void PlayWallNoise()
        {
            AudioClip clip = wallNoises[Random.Range(0, wallNoises.Length)];
            if (clip.loadState == AudioDataLoadState.Loaded) creatureSFX.PlayOneShot(clip);
            else if (clip.LoadAudioData()) StartCoroutine(PlayWhenLoaded(clip));
        }

        private IEnumerator PlayWhenLoaded(AudioClip clip)
        {
            while (clip.loadState == AudioDataLoadState.Loading) yield return null;
            creatureSFX.PlayOneShot(clip);
        }
    }
}
