// Stand-in for the Scopophobia mod (not the mod itself): the Shy Guy's sounds, played on each
// client at a position given by the host. The clips are streamed and may not be loaded yet, and
// the position may lie past the end of the clip: "invalid seek position", and the sound starts
// from the beginning.
using UnityEngine;

namespace ShyGuy.AI
{
    public partial class ShyGuyAI
    {
        public AudioClip[] audioFxClips = new AudioClip[0];

        public void PlayAudioFxOnLocalClient(int clipIndex, float position)
        {
            creatureSFX.clip = audioFxClips[clipIndex];
            creatureSFX.time = position;
            creatureSFX.Play();
        }
    }
}
