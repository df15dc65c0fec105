// Stand-in for the LethalThings mod (not the mod itself): the Boomba, a mine on wheels. Its AI step
// only looks for players stepping on it; a monster stepping on it sets nothing off.
namespace LethalThings.MonoBehaviours
{
    public class RoombaAI : EnemyAI
    {
        public bool hasExploded;
        public bool explosionRequested;
        public bool detonationStarted;

        public override void DoAIInterval()
        {
            base.DoAIInterval();
        }

        // Asks for the explosion (the detonation follows on every client).
        public void RequestExplosion()
        {
            explosionRequested = true;
        }
    }
}
