// Stand-in for the game's AnimatedObjectTrigger (Assembly-CSharp): an animated object (door,
// lever) a player triggers; the state goes to the server, which sends it back to every client
// (RPCs written as Netcode's code generator writes them).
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
        // The Animator parameter is fixed to "on" here and to "triggerAnim" in
        // UpdateAnimTriggerClientRpc; the game's class takes the parameter name from its
        // animationString field.
        if (triggerAnimator != null)
            triggerAnimator.SetBool("on", boolValue);
        UpdateAnimServerRpc(boolValue, false, playerWhoTriggered != null ? (int)playerWhoTriggered.playerClientId : -1);
    }

    private const uint UpdateAnimServerRpcId = 1461138590u;
    private const uint UpdateAnimTriggerServerRpcId = 2219526317u;
    private const uint UpdateAnimClientRpcId = 848048148u;
    private const uint UpdateAnimTriggerClientRpcId = 1795952517u;

    // Sent to the server (by any player), which answers every client with UpdateAnimClientRpc.
    [ServerRpc(RequireOwnership = false)]
    public void UpdateAnimServerRpc(bool setBool, bool playSecondaryAudios = false, int playerWhoTriggered = -1)
    {
        NetworkManager nm = NetworkManager;
        if (nm == null || !nm.IsListening) return;
        if (__rpc_exec_stage != __RpcExecStage.Server && (nm.IsClient || nm.IsHost))
        {
            ServerRpcParams p = default;
            FastBufferWriter w = __beginSendServerRpc(UpdateAnimServerRpcId, p, RpcDelivery.Reliable);
            w.WriteValueSafe(in setBool);
            w.WriteValueSafe(in playSecondaryAudios);
            w.WriteValueSafe(in playerWhoTriggered);
            __endSendServerRpc(ref w, UpdateAnimServerRpcId, p, RpcDelivery.Reliable);
        }
        if (__rpc_exec_stage != __RpcExecStage.Server || !(nm.IsServer || nm.IsHost)) return;
        __rpc_exec_stage = __RpcExecStage.Send;
        UpdateAnimClientRpc(setBool, playSecondaryAudios, playerWhoTriggered);
    }

    // Sent to the server (by any player), which answers every client with UpdateAnimTriggerClientRpc.
    [ServerRpc(RequireOwnership = false)]
    public void UpdateAnimTriggerServerRpc()
    {
        NetworkManager nm = NetworkManager;
        if (nm == null || !nm.IsListening) return;
        if (__rpc_exec_stage != __RpcExecStage.Server && (nm.IsClient || nm.IsHost))
        {
            ServerRpcParams p = default;
            FastBufferWriter w = __beginSendServerRpc(UpdateAnimTriggerServerRpcId, p, RpcDelivery.Reliable);
            __endSendServerRpc(ref w, UpdateAnimTriggerServerRpcId, p, RpcDelivery.Reliable);
        }
        if (__rpc_exec_stage != __RpcExecStage.Server || !(nm.IsServer || nm.IsHost)) return;
        __rpc_exec_stage = __RpcExecStage.Send;
        UpdateAnimTriggerClientRpc();
    }

    // Every client: the animation another player triggered (its own echo is ignored once).
    [ClientRpc]
    public void UpdateAnimClientRpc(bool setBool, bool playSecondaryAudios = false, int playerWhoTriggered = -1)
    {
        NetworkManager nm = NetworkManager;
        if (nm == null || !nm.IsListening) return;
        if (__rpc_exec_stage != __RpcExecStage.Client && (nm.IsServer || nm.IsHost))
        {
            ClientRpcParams p = default;
            FastBufferWriter w = __beginSendClientRpc(UpdateAnimClientRpcId, p, RpcDelivery.Reliable);
            w.WriteValueSafe(in setBool);
            w.WriteValueSafe(in playSecondaryAudios);
            w.WriteValueSafe(in playerWhoTriggered);
            __endSendClientRpc(ref w, UpdateAnimClientRpcId, p, RpcDelivery.Reliable);
        }
        if (__rpc_exec_stage != __RpcExecStage.Client || !(nm.IsClient || nm.IsHost)) return;
        __rpc_exec_stage = __RpcExecStage.Send;
        if (localPlayerTriggered)
        {
            localPlayerTriggered = false;
            return;
        }
        boolValue = setBool;
        if (triggerAnimator != null)
            triggerAnimator.SetBool("on", boolValue);
    }

    [ClientRpc]
    public void UpdateAnimTriggerClientRpc()
    {
        NetworkManager nm = NetworkManager;
        if (nm == null || !nm.IsListening) return;
        if (__rpc_exec_stage != __RpcExecStage.Client && (nm.IsServer || nm.IsHost))
        {
            ClientRpcParams p = default;
            FastBufferWriter w = __beginSendClientRpc(UpdateAnimTriggerClientRpcId, p, RpcDelivery.Reliable);
            __endSendClientRpc(ref w, UpdateAnimTriggerClientRpcId, p, RpcDelivery.Reliable);
        }
        if (__rpc_exec_stage != __RpcExecStage.Client || !(nm.IsClient || nm.IsHost)) return;
        __rpc_exec_stage = __RpcExecStage.Send;
        if (localPlayerTriggered)
        {
            localPlayerTriggered = false;
            return;
        }
        if (triggerAnimator != null)
            triggerAnimator.SetTrigger("triggerAnim");
    }

    private static void __rpc_handler_UpdateAnimServerRpc(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out bool setBool);
        reader.ReadValueSafe(out bool playSecondaryAudios);
        reader.ReadValueSafe(out int playerWhoTriggered);
        target.__rpc_exec_stage = __RpcExecStage.Server;
        ((AnimatedObjectTrigger)target).UpdateAnimServerRpc(setBool, playSecondaryAudios, playerWhoTriggered);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    private static void __rpc_handler_UpdateAnimTriggerServerRpc(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        target.__rpc_exec_stage = __RpcExecStage.Server;
        ((AnimatedObjectTrigger)target).UpdateAnimTriggerServerRpc();
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    private static void __rpc_handler_UpdateAnimClientRpc(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out bool setBool);
        reader.ReadValueSafe(out bool playSecondaryAudios);
        reader.ReadValueSafe(out int playerWhoTriggered);
        target.__rpc_exec_stage = __RpcExecStage.Client;
        ((AnimatedObjectTrigger)target).UpdateAnimClientRpc(setBool, playSecondaryAudios, playerWhoTriggered);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    private static void __rpc_handler_UpdateAnimTriggerClientRpc(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        target.__rpc_exec_stage = __RpcExecStage.Client;
        ((AnimatedObjectTrigger)target).UpdateAnimTriggerClientRpc();
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    protected override void __initializeRpcs()
    {
        __registerRpc(UpdateAnimServerRpcId, __rpc_handler_UpdateAnimServerRpc, "UpdateAnimServerRpc");
        __registerRpc(UpdateAnimTriggerServerRpcId, __rpc_handler_UpdateAnimTriggerServerRpc, "UpdateAnimTriggerServerRpc");
        __registerRpc(UpdateAnimClientRpcId, __rpc_handler_UpdateAnimClientRpc, "UpdateAnimClientRpc");
        __registerRpc(UpdateAnimTriggerClientRpcId, __rpc_handler_UpdateAnimTriggerClientRpc, "UpdateAnimTriggerClientRpc");
        base.__initializeRpcs();
    }
}
