// Stand-in for the Welcome To Ooblterra mod (not the mod itself): Eye Security, a finished enemy
// that starts in its patrol state.
namespace Welcome_To_Ooblterra.Enemies
{
    public class EyeSecAI : WTOEnemy
    {
        private sealed class Patrol : BehaviorState
        {
            public override void UpdateBehavior(WTOEnemy self)
            {
            }
        }

        protected override BehaviorState InitialState => new Patrol();
    }
}
