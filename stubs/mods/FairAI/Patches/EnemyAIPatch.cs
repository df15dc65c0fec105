// Stand-in for the FairAI mod (not the mod itself): its own hit of a monster, used in place of the
// game's HitEnemy; like the game it plays the creature's cry without checking there is one.
using GameNetcodeStuff;

namespace FairAI.Patches
{
    public static class EnemyAIPatch
    {
        public static void BaseHitEnemy(EnemyAI ai, int force, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
        {
            if (!playHitSFX || ai.isEnemyDead || ai.enemyType == null) return;
            ai.creatureSFX.PlayOneShot(ai.enemyType.hitBodySFX);
            ai.creatureVoice.PlayOneShot(ai.enemyType.hitEnemyVoiceSFX);
        }
    }
}
