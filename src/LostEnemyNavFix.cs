using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace PeldaRex
{
    // Some enemies end up off the navigation mesh and stay there, unable to move towards their destination.
    // After several AI intervals off the mesh, the owner moves them to the nearest navigation point within
    // 50 m; those with nowhere to go are removed.
    internal static class LostEnemyNavFix
    {
        /// <summary>
        /// Maps an enemy instance id to its count of consecutive AI intervals off the mesh.
        /// </summary>
        private static readonly Dictionary<int, int> Misses = new Dictionary<int, int>();

        internal static bool Apply(Harmony h)
        {
            var ai = AccessTools.Method(typeof(EnemyAI), "DoAIInterval");
            var clear = AccessTools.Method(typeof(RoundManager), "ResetEnemyVariables");
            if (ai == null) return false;
            h.Patch(ai, postfix: new HarmonyMethod(typeof(LostEnemyNavFix), nameof(Postfix)));
            if (clear != null)
                h.Patch(clear, prefix: new HarmonyMethod(typeof(LostEnemyNavFix), nameof(Clear)));
            return true;
        }

        private static void Clear()
        {
            Misses.Clear(); // a new day: instance ids may be reused, the count of attempts starts again
        }

        private static void Postfix(EnemyAI __instance)
        {
            try
            {
                // Only the owner acts. Other clients do not count or move the enemy.
                if (__instance == null || __instance.isEnemyDead || !__instance.IsOwner || !__instance.moveTowardsDestination) return;
                var agent = __instance.agent;
                if (agent == null || !agent.enabled) return;
                int id = __instance.GetInstanceID();
                // Being back on the mesh resets the count, so only 8 intervals in a row trigger
                // the move.
                if (agent.isOnNavMesh) { Misses.Remove(id); return; }
                int n; Misses.TryGetValue(id, out n);
                Misses[id] = ++n;
                if (n < 8) return; // it may only be passing off the mesh for a moment
                // The count is reset before acting. An enemy warped to a point and still off the
                // mesh starts again from zero.
                Misses.Remove(id);
                string name = __instance.enemyType != null ? __instance.enemyType.enemyName : __instance.name;
                Vector3 lostAt = __instance.transform.position;
                // Area mask -1 accepts every area. If Warp returns false, the enemy is treated as
                // having nowhere to go.
                if (NavMesh.SamplePosition(lostAt, out NavMeshHit hit, 50f, -1) && agent.Warp(hit.position))
                {
                    Plugin.Log.LogWarning("Monstre perdu hors du sol de navigation : « " + name + " » à " + lostAt.ToString("F1")
                        + " (dehors : " + __instance.isOutside + ") replacé à " + hit.position.ToString("F1") + ".");
                }
                else
                {
                    // Removed at the end of the frame, not in the middle of its AI interval
                    Plugin.Log.LogWarning("Monstre perdu hors du sol de navigation : « " + name + " » à " + lostAt.ToString("F1")
                        + " (dehors : " + __instance.isOutside + "), aucun sol à moins de 50 m : retiré.");
                    // With no StartOfRound to run the coroutine, the enemy is removed at once.
                    if (StartOfRound.Instance != null) StartOfRound.Instance.StartCoroutine(KillAtEndOfFrame(__instance));
                    else __instance.KillEnemyOnOwnerClient(destroy: true);
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Monstre perdu : traitement impossible (" + e.Message + ").");
            }
        }

        private static IEnumerator KillAtEndOfFrame(EnemyAI enemy)
        {
            yield return new WaitForEndOfFrame();
            // The enemy may have died or been destroyed during the wait. Unity's null check covers
            // the destroyed case.
            try { if (enemy != null && !enemy.isEnemyDead) enemy.KillEnemyOnOwnerClient(destroy: true); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Monstre perdu : retrait impossible (" + e.Message + ")."); }
        }
    }
}
