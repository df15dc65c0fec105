// Stand-in for the CodeRebirth mod (not the mod itself): the Mistress's health, taken down by the
// force of each hit.
using GameNetcodeStuff;

namespace CodeRebirth.src.Content.Enemies
{
    public partial class Mistress
    {
        public int health = 100;

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            health -= force;
        }
    }
}
