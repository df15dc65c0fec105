// Stand-in for the CodeRebirth mod (not the mod itself): its explosions. The distance to each
// collider in range is measured with Collider.ClosestPoint, which Unity refuses on a non-convex
// mesh (a warning, and the explosion's own centre comes back as the closest point).
using UnityEngine;

namespace CodeRebirth.src.MiscScripts
{
    public static partial class CRUtilities
    {
        public static void CreateExplosion(Vector3 explosionPosition, int damage, float minDamageRange, float maxDamageRange)
        {
            foreach (Collider collider in Physics.OverlapSphere(explosionPosition, maxDamageRange))
            {
                float distance = Vector3.Distance(explosionPosition, collider.ClosestPoint(explosionPosition));
                if (distance > maxDamageRange) continue;
                EnemyAI enemy = collider.GetComponentInParent<EnemyAI>();
                if (enemy != null) enemy.HitEnemy(distance <= minDamageRange ? damage : damage / 2);
            }
        }
    }
}
