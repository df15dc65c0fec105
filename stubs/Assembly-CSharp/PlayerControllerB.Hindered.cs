// Stand-in for the game's GameNetcodeStuff.PlayerControllerB (Assembly-CSharp): the slow-down
// factor set by the quicksand or water the player stands in.
namespace GameNetcodeStuff
{
    public partial class PlayerControllerB
    {
        public float hinderedMultiplier = 1f;
    }
}
