// Stand-in for the game's AnimatedObjectTrigger (Assembly-CSharp): an animated object (door,
// lever) a player triggers; the state goes to the server, which sends it back to every client.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public partial class AnimatedObjectTrigger : NetworkBehaviour
{
    public Animator triggerAnimator;
    public bool boolValue;
    // Set when this client triggered the animation: the echo of its own RPC is then ignored once.
    public bool localPlayerTriggered;

    public void TriggerAnimation(PlayerControllerB playerWhoTriggered)
    {
        boolValue = !boolValue;
        localPlayerTriggered = true;
        if (triggerAnimator != null)
            triggerAnimator.SetBool("on", boolValue);
        UpdateAnimServerRpc(boolValue, false, playerWhoTriggered != null ? (int)playerWhoTriggered.playerClientId : -1);
    }

    // Sent to the server, which answers every client with UpdateAnimClientRpc.
    public void UpdateAnimServerRpc(bool setBool, bool playSecondaryAudios = false, int playerWhoTriggered = -1)
    {
    }

    // Sent to the server, which answers every client with UpdateAnimTriggerClientRpc.
    public void UpdateAnimTriggerServerRpc()
    {
    }

    public void UpdateAnimClientRpc(bool setBool, bool playSecondaryAudios = false, int playerWhoTriggered = -1)
    {
        if (localPlayerTriggered)
        {
            localPlayerTriggered = false;
            return;
        }
        boolValue = setBool;
        if (triggerAnimator != null)
            triggerAnimator.SetBool("on", boolValue);
    }
}
