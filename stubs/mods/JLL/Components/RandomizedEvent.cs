// Stand-in for the JLL mod (not the mod itself): an event drawn at random among weighted ones (each
// shows its object). Unsynced, the draw is made on the spot. Network-synced, the draw is asked of
// the server, which makes it and sends the result to everyone; on an object never registered on
// the network (no spawn) the request goes nowhere and nothing ever happens.
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace JLL.Components
{
    public class RandomizedEvent : NetworkBehaviour
    {
        [Serializable]
        public class WeightedEvent
        {
            public int Weight = 20;
            public GameObject Target;
        }

        private const uint RollServerRpcId = 3170231581u;
        private const uint TriggerClientRpcId = 1299457823u;

        public WeightedEvent[] weightedEvents = new WeightedEvent[0];
        public bool isNetworkSynced = true;
        // The player who set off the last event shown (-1: none).
        public int lastPlayerId = -1;

        public void RollEvent() => Roll(-1);

        public void RollPlayerEvent(PlayerControllerB player) =>
            Roll(StartOfRound.Instance != null ? Array.IndexOf(StartOfRound.Instance.allPlayerScripts, player) : -1);

        private void Roll(int playerId)
        {
            if (isNetworkSynced) RollServerRpc(playerId);
            else TriggerEvent(Pick(), playerId);
        }

        private int Pick()
        {
            int total = 0;
            foreach (WeightedEvent e in weightedEvents) total += Mathf.Max(0, e.Weight);
            int v = UnityEngine.Random.Range(0, total);
            for (int i = 0; i < weightedEvents.Length; i++)
            {
                v -= Mathf.Max(0, weightedEvents[i].Weight);
                if (v < 0) return i;
            }
            return 0;
        }

        // Shows the drawn event's object.
        public void TriggerEvent(int index, int playerId)
        {
            if (index < 0 || index >= weightedEvents.Length || weightedEvents[index].Target == null) return;
            weightedEvents[index].Target.SetActive(true);
            lastPlayerId = playerId;
        }

        [ServerRpc(RequireOwnership = false)]
        public void RollServerRpc(int playerId)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            if (__rpc_exec_stage != __RpcExecStage.Server && (nm.IsClient || nm.IsHost))
            {
                ServerRpcParams p = default;
                FastBufferWriter w = __beginSendServerRpc(RollServerRpcId, p, RpcDelivery.Reliable);
                w.WriteValueSafe(in playerId);
                __endSendServerRpc(ref w, RollServerRpcId, p, RpcDelivery.Reliable);
            }
            if (__rpc_exec_stage != __RpcExecStage.Server || !(nm.IsServer || nm.IsHost)) return;
            __rpc_exec_stage = __RpcExecStage.Send;
            TriggerClientRpc(Pick(), playerId);
        }

        [ClientRpc]
        public void TriggerClientRpc(int index, int playerId)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            if (__rpc_exec_stage != __RpcExecStage.Client && (nm.IsServer || nm.IsHost))
            {
                ClientRpcParams p = default;
                FastBufferWriter w = __beginSendClientRpc(TriggerClientRpcId, p, RpcDelivery.Reliable);
                w.WriteValueSafe(in index);
                w.WriteValueSafe(in playerId);
                __endSendClientRpc(ref w, TriggerClientRpcId, p, RpcDelivery.Reliable);
            }
            if (__rpc_exec_stage != __RpcExecStage.Client || !(nm.IsClient || nm.IsHost)) return;
            __rpc_exec_stage = __RpcExecStage.Send;
            TriggerEvent(index, playerId);
        }

        private static void __rpc_handler_Roll(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out int playerId);
            target.__rpc_exec_stage = __RpcExecStage.Server;
            ((RandomizedEvent)target).RollServerRpc(playerId);
            target.__rpc_exec_stage = __RpcExecStage.Send;
        }

        private static void __rpc_handler_Trigger(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out int index);
            reader.ReadValueSafe(out int playerId);
            target.__rpc_exec_stage = __RpcExecStage.Client;
            ((RandomizedEvent)target).TriggerClientRpc(index, playerId);
            target.__rpc_exec_stage = __RpcExecStage.Send;
        }

        protected override void __initializeRpcs()
        {
            __registerRpc(RollServerRpcId, __rpc_handler_Roll, "RollServerRpc");
            __registerRpc(TriggerClientRpcId, __rpc_handler_Trigger, "TriggerClientRpc");
            base.__initializeRpcs();
        }
    }
}
