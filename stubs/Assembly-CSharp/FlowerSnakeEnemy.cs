// Stand-in for the game's FlowerSnakeEnemy (Assembly-CSharp): the tulip snake and its chuckle.
public partial class FlowerSnakeEnemy : EnemyAI
{
    // Plays a random clip of the enemy's audio bank on its voice, drawn among
    // its first five clips.
    public void MakeChuckleClientRpc()
    {
        RoundManager.PlayRandomClip(creatureVoice, enemyType.audioClips, 1f, 5);
    }
}
