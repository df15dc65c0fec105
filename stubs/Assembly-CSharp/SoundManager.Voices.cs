// Stand-in for the game's SoundManager (Assembly-CSharp): each player's voice group on the
// diagetic mixer, by player slot.
using UnityEngine.Audio;

public partial class SoundManager
{
    public AudioMixerGroup[] playerVoiceMixers = new AudioMixerGroup[0];
}
