// Stand-in for the LethalThings mod (not the mod itself): the teleporter trap. An enemy stepping on
// it is listed, the trap charges, then the enemy is teleported to the trap's destination; an enemy
// killed or removed during the charge is teleported all the same (error on a removed one, which
// then stays listed).
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LethalThings.MonoBehaviours
{
    public class TeleporterTrap : MonoBehaviour
    {
        public List<EnemyAI> teleportingAI = new List<EnemyAI>();
        public Transform destination;
        public float chargeTime = 1f;

        public IEnumerator TeleportEnemyCoroutine(EnemyAI enemy)
        {
            teleportingAI.Add(enemy);
            yield return new WaitForSeconds(chargeTime);
            TeleportEnemy(enemy);
            teleportingAI.Remove(enemy);
        }

        public void TeleportEnemy(EnemyAI enemy)
        {
            enemy.transform.position = destination.position;
        }
    }
}
