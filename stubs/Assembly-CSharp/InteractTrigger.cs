// Stand-in for the game's InteractTrigger (Assembly-CSharp): something a player can interact with
// (only its exact type is tested).
using Unity.Netcode;

public partial class InteractTrigger : NetworkBehaviour
{
}
