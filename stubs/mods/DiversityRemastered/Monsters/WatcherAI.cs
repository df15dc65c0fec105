// Stand-in for the Diversity Remastered mod (not the mod itself): the Watcher, which carries away
// the body of a player it killed. Its coroutine waits for the body, then takes its grabbable part
// at once: on the players' side that part arrives over the network a little later, so there it is
// still null and the coroutine fails (no blood, no scream, the body stays grabbable).
using System.Collections;
using GameNetcodeStuff;

namespace DiversityRemastered.Monsters
{
    public partial class WatcherAI : EnemyAI
    {
        public IEnumerator WaitForBody(PlayerControllerB player)
        {
            while (player.deadBody == null)
            {
                yield return null;
            }
            // The body is carried: nobody can grab it any more.
            player.deadBody.grabBodyObject.isHeldByEnemy = true;
        }
    }
}
