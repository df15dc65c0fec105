// Stand-in for the game's EnemyBehaviourState (Assembly-CSharp): one state of an enemy and the
// sounds it plays on entering it.
using System;
using UnityEngine;

[Serializable]
public partial class EnemyBehaviourState
{
    public string name;
    public AudioClip VoiceClip;
    public AudioClip SFXClip;
}
