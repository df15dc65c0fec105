// Stand-in for the game's PlayAudioAnimationEvent (Assembly-CSharp): sounds played by animation
// events. The sources and clips are used as they are (no check that they exist).
using UnityEngine;

public partial class PlayAudioAnimationEvent : MonoBehaviour
{
    public AudioSource audioToPlay;
    public AudioSource audioToPlayB;
    public AudioClip audioClip;
    public AudioClip audioClip2;
    public AudioClip audioClip3;
    public AudioClip[] randomClips;
    // Every sound but PlayAudio2 plays only when this is set.
    public bool enableAudio = true;
    // The one-shot sounds are also heard by enemies.
    public bool playAudibleNoise;

    public void PlayAudio1()
    {
        if (!enableAudio)
            return;
        audioToPlay.Play();
    }

    public void PlayAudio2()
    {
        audioToPlay.clip = audioClip2;
        audioToPlay.Play();
    }

    public void PlayAudio1Oneshot()
    {
        if (!enableAudio)
            return;
        audioToPlay.PlayOneShot(audioClip);
    }

    public void PlayAudio2Oneshot()
    {
        if (!enableAudio)
            return;
        audioToPlay.PlayOneShot(audioClip2);
    }

    public void PlayAudio3Oneshot()
    {
        if (!enableAudio)
            return;
        audioToPlay.PlayOneShot(audioClip3);
    }

    public void PlayAudio2RandomClip()
    {
        if (!enableAudio)
            return;
        audioToPlayB.PlayOneShot(randomClips[Random.Range(0, randomClips.Length)]);
    }
}
