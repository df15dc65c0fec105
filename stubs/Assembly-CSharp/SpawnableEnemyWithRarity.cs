// Stand-in for the game's SpawnableEnemyWithRarity (Assembly-CSharp): an enemy entry of a moon.
using System;

[Serializable]
public partial class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
}
