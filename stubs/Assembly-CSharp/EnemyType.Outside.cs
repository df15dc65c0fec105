// Stand-in for the game's EnemyType (Assembly-CSharp): the side the enemy spawns on.
public partial class EnemyType
{
    public bool isOutsideEnemy;
}
