// Stand-in for the game's QuicksandTrigger (Assembly-CSharp): quicksand or water slowing players.
// A player stepping in counts one more hindrance and is slowed by the trigger's hindrance; stepping
// out counts one fewer (in water, the player stops sinking then). The engine stand-in raises no
// trigger messages: the host calls them as Unity would.
using GameNetcodeStuff;
using UnityEngine;

public partial class QuicksandTrigger : MonoBehaviour
{
    public float movementHinderance = 1.6f;
    public bool isWater;

    public void OnTriggerEnter(Collider other)
    {
        PlayerControllerB player = other.GetComponent<PlayerControllerB>();
        if (player == null) return;
        player.isMovementHindered++;
        player.hinderedMultiplier = movementHinderance;
    }

    public void OnExit(Collider other)
    {
        PlayerControllerB player = other.GetComponent<PlayerControllerB>();
        if (player == null) return;
        if (isWater)
        {
            StopSinkingLocalPlayer(player);
            return;
        }
        player.isMovementHindered--;
        player.hinderedMultiplier = 1f;
    }

    public void StopSinkingLocalPlayer(PlayerControllerB playerScript)
    {
        playerScript.isMovementHindered--;
        playerScript.hinderedMultiplier = 1f;
    }
}
