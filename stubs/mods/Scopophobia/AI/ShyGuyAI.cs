// Stand-in for the Scopophobia mod (not the mod itself): the Shy Guy's AI, its target list and
// its rage. AddTargetToList takes a player slot (index in allPlayerScripts), but the mod's
// "Painting" and "Removal" callers pass the player's client id: once someone has reconnected the
// two differ, and the wrong player (or none) is added or removed. A target that died is never
// dropped, so the Shy Guy stays in rage (state 2) chasing a dead player.
using System.Collections.Generic;
using GameNetcodeStuff;

namespace ShyGuy.AI
{
    public partial class ShyGuyAI : EnemyAI
    {
        public List<PlayerControllerB> SCP096Targets = new List<PlayerControllerB>();

        // remove = true takes the player out of the list.
        public void AddTargetToList(int playerId, bool remove = false, string cause = "")
        {
            PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[playerId];
            if (remove)
            {
                SCP096Targets.Remove(player);
                return;
            }
            if (!SCP096Targets.Contains(player))
            {
                SCP096Targets.Add(player);
            }
            // A new target enrages him.
            currentBehaviourStateIndex = 2;
        }

        // In rage (state 2) it chases its first target, and calms down (state 0) once the list is
        // empty.
        public override void DoAIInterval()
        {
            if (currentBehaviourStateIndex == 2)
            {
                if (SCP096Targets.Count == 0)
                {
                    currentBehaviourStateIndex = 0;
                    targetPlayer = null;
                }
                else
                {
                    targetPlayer = SCP096Targets[0];
                    destination = targetPlayer.transform.position;
                }
            }
            base.DoAIInterval();
        }
    }
}
