// Stand-in for the game's SoccerBallProp (Assembly-CSharp): the ball; both kick steps use the local
// player, which a joining client does not have yet.
using GameNetcodeStuff;
using UnityEngine;

public partial class SoccerBallProp : GrabbableObject
{
    // Local: the ball is hit from hitFromPosition and flies 5 m away from it.
    public void BeginKickBall(Vector3 hitFromPosition, bool hitByEnemy)
    {
        PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
        Vector3 away = transform.position - hitFromPosition;
        away.y = 0f;
        Vector3 destination = transform.position + away.normalized * 5f;
        KickBallClientRpc(destination, hitByEnemy ? -1 : (int)local.playerClientId, isInElevator, isInShipRoom);
    }

    // Every player but the kicker moves the ball to its destination.
    public void KickBallClientRpc(Vector3 dest, int playerWhoKicked, bool setInElevator, bool setInShipRoom)
    {
        if (playerWhoKicked == (int)GameNetworkManager.Instance.localPlayerController.playerClientId) return;
        transform.position = dest;
        isInElevator = setInElevator;
        isInShipRoom = setInShipRoom;
    }
}
