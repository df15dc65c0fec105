// Stand-in for the CodeRebirth mod (not the mod itself): the Mistress. On the host, once her
// teleport timer runs out she teleports to an AI node near her target; when no node qualifies she
// warns and leaves the timer run out, so she tries again (and warns) at every frame.
using UnityEngine;

namespace CodeRebirth.src.Content.Enemies
{
    public partial class Mistress : EnemyAI
    {
        public float teleporterTimer;

        public override void Update()
        {
            base.Update();
            if (!IsServer) return;
            teleporterTimer -= Time.deltaTime;
            if (teleporterTimer <= 0f) TeleportRoutineServer();
        }

        public void TeleportRoutineServer()
        {
            Vector3 point = ChooseNewTeleportPoint();
            if (point == Vector3.zero)
            {
                Debug.LogWarning("Could not find a good teleport position");
                return;
            }
            transform.position = point;
            teleporterTimer = 20f;
        }

        // An AI node between 5 and 15 m from the target, or Vector3.zero.
        public Vector3 ChooseNewTeleportPoint()
        {
            if (targetPlayer == null || allAINodes == null) return Vector3.zero;
            Vector3 target = targetPlayer.transform.position;
            foreach (GameObject node in allAINodes)
            {
                if (node == null) continue;
                float distance = Vector3.Distance(node.transform.position, target);
                if (distance > 5f && distance <= 15f) return node.transform.position;
            }
            return Vector3.zero;
        }
    }
}
