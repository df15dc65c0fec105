// Stand-in for the game's LevelAmbienceLibrary (Assembly-CSharp): a moon's ambient sounds.
using UnityEngine;

public partial class LevelAmbienceLibrary : ScriptableObject
{
    // The "insanity" sounds SoundManager picks from through its audioClipProbabilities list.
    public AudioClip[] insanityMusicAudios = new AudioClip[0];
}
