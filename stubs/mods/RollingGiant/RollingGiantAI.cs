// Stand-in for the Rolling Giant mod (not the mod itself): the giant's AI. Init places it on the
// side its enemy type says (outside or inside) and takes that side's AI nodes, wherever it really
// spawned (a vent inside for an outside giant, after Starlancer AI Fix).
namespace RollingGiant
{
    public class RollingGiantAI : EnemyAI
    {
        public void Init(float delay)
        {
            SetEnemyOutside(enemyType != null && enemyType.isOutsideEnemy);
        }
    }
}
