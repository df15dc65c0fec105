// Stand-in for the game's WalkieTalkie (Assembly-CSharp): relays sounds to the walkie-talkies in use.
using UnityEngine;

public partial class WalkieTalkie : GrabbableObject
{
    // Plays the clip on every walkie-talkie in use (a null clip reaches AudioSource.PlayOneShot).
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        foreach (WalkieTalkie walkie in Object.FindObjectsOfType<WalkieTalkie>())
        {
            if (!walkie.isBeingUsed) continue;
            AudioSource speaker = walkie.GetComponent<AudioSource>();
            if (speaker != null && speaker != audioSource) speaker.PlayOneShot(clip, vol);
        }
    }
}
