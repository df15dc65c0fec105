// Stand-in for the game's switchToAudio (Assembly-CSharp): one ambience change of a reverb zone
// (a source turned on or off when the player enters).
using System;
using UnityEngine;

[Serializable]
public partial class switchToAudio
{
    public AudioSource audio;
    public bool turnAudioOn;
}
