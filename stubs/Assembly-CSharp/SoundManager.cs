// Stand-in for the game's SoundManager (Assembly-CSharp): ambience, outdoor music and the voice mixer.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;

public partial class SoundManager : NetworkBehaviour
{
    public static SoundManager Instance;

    public LevelAmbienceLibrary currentLevelAmbience;
    public AudioSource ambienceAudio;
    public AudioSource musicSource;
    public AudioClip[] daytimeMusicClips = new AudioClip[0];
    public AudioClip[] eveningMusicClips = new AudioClip[0];
    public bool playingOutsideMusic;
    public AudioMixer diageticMixer;
    public float[] playerVoicePitches = new float[4] { 1f, 1f, 1f, 1f };
    // Indexes into currentLevelAmbience.insanityMusicAudios, filled once and kept from one moon to
    // the next.
    private List<int> audioClipProbabilities = new List<int>();
    // Private since v81.
    private float timeSincePlayingLastMusic;

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
        timeSincePlayingLastMusic += Time.deltaTime;
    }

    // Plays one ambient sound drawn from the list; the list is filled only when it is empty.
    public void PlayAmbientSound()
    {
        if (currentLevelAmbience == null) return;
        if (audioClipProbabilities.Count == 0)
            for (int i = 0; i < currentLevelAmbience.insanityMusicAudios.Length; i++) audioClipProbabilities.Add(i);
        if (audioClipProbabilities.Count == 0) return;
        PlayAmbienceClipLocal(audioClipProbabilities[Random.Range(0, audioClipProbabilities.Count)]);
    }

    public void PlayAmbienceClipLocal(int clipIndex)
    {
        AudioClip clip = currentLevelAmbience.insanityMusicAudios[clipIndex];
        if (ambienceAudio != null) ambienceAudio.PlayOneShot(clip);
    }

    // Plays an outdoor track of the day or of the evening, at most once every 200 s. The track is
    // drawn without checking the list: an empty one throws IndexOutOfRangeException.
    public void PlayRandomOutsideMusic(bool eveningMusic)
    {
        if (timeSincePlayingLastMusic < 200f) return;
        AudioClip[] clips = eveningMusic ? eveningMusicClips : daytimeMusicClips;
        musicSource.clip = clips[Random.Range(0, clips.Length)];
        musicSource.Play();
        playingOutsideMusic = true;
        timeSincePlayingLastMusic = 0f;
    }
}
