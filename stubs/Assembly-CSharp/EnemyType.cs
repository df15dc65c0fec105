// Stand-in for the game's EnemyType (Assembly-CSharp): an enemy's description and sounds.
using UnityEngine;

public partial class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public AudioClip hitBodySFX;
    public AudioClip hitEnemyVoiceSFX;
    public AudioClip dieSFX;
    public AudioClip stunSFX;
    public AudioClip[] audioClips;
}
