// Stand-in for the Menstalker mod (not the mod itself): its AI. It roams with the game's search
// (currentSearch) but keeps roamMap, the search it means to stop on spotting a player, unset: on
// the first player spotted, stopping roamMap throws and the roam goes on.
namespace Menstalker_ybdkSKB
{
    public class Menstalker_ybdkSKB : EnemyAI
    {
        public AISearchRoutine roamMap;

        // State 0 roams; a player in sight (targetPlayer) ends the roam and starts the stalk
        // (state 1).
        public override void DoAIInterval()
        {
            base.DoAIInterval();
            if (currentBehaviourStateIndex != 0 || targetPlayer == null) return;
            if (roamMap.inProgress)
            {
                StopSearch(roamMap);
            }
            currentBehaviourStateIndex = 1;
        }
    }
}
