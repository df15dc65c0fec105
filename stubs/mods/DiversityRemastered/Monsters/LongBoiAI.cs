// Stand-in for the Diversity Remastered mod (not the mod itself): the Walker. After teleporting
// next to a player, the host tells every client whom to chase by that player's network client id
// (actualClientId), which the clients use as a slot index into allPlayerScripts: out of range, or
// the wrong player, once ids no longer match slots.
using GameNetcodeStuff;
using UnityEngine;

namespace DiversityRemastered.Monsters
{
    public partial class LongBoiAI : EnemyAI
    {
        // Host: reappears next to the player farthest from it.
        public void Teleport()
        {
            PlayerControllerB chosen = null;
            float farthest = -1f;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead)
                {
                    continue;
                }
                float distance = Vector3.Distance(player.transform.position, transform.position);
                if (distance > farthest)
                {
                    farthest = distance;
                    chosen = player;
                }
            }
            if (chosen == null)
            {
                return;
            }
            transform.position = chosen.transform.position;
            ChaseAfterTeleportClientRpc((int)chosen.actualClientId);
        }

        // Every client: chases the player in the given slot.
        public void ChaseAfterTeleportClientRpc(int playerId)
        {
            targetPlayer = StartOfRound.Instance.allPlayerScripts[playerId];
        }
    }
}
