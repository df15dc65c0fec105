// Stand-in for the Scopophobia mod (not the mod itself): the painting that summons a Shy Guy on the
// player who looked at it. Its ClientRpc runs on every client and each one calls the server-side
// spawn (a client cannot spawn: Netcode throws there, after a stray Shy Guy was made); the spawn
// takes the player's client id and uses it as a player slot, so it targets the wrong player once
// someone has reconnected.
using GameNetcodeStuff;
using ShyGuy.AI;
using Unity.Netcode;
using UnityEngine;

namespace Scopophobia
{
    public class ShyGuyPaintingProp : NetworkBehaviour
    {
        private const uint SpawnEnemyClientRpcId = 2417383691u;

        [ClientRpc]
        public void SpawnEnemyClientRpc(int targetClientId)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            if (__rpc_exec_stage != __RpcExecStage.Client && (nm.IsServer || nm.IsHost))
            {
                ClientRpcParams p = default;
                FastBufferWriter w = __beginSendClientRpc(SpawnEnemyClientRpcId, p, RpcDelivery.Reliable);
                w.WriteValueSafe(in targetClientId);
                __endSendClientRpc(ref w, SpawnEnemyClientRpcId, p, RpcDelivery.Reliable);
            }
            if (__rpc_exec_stage != __RpcExecStage.Client || !(nm.IsClient || nm.IsHost)) return;
            __rpc_exec_stage = __RpcExecStage.Send;
            SpawnEnemyOnServer(targetClientId);
        }

        private static void __rpc_handler_SpawnEnemyClientRpc(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out int targetClientId);
            target.__rpc_exec_stage = __RpcExecStage.Client;
            ((ShyGuyPaintingProp)target).SpawnEnemyClientRpc(targetClientId);
            target.__rpc_exec_stage = __RpcExecStage.Send;
        }

        protected override void __initializeRpcs()
        {
            __registerRpc(SpawnEnemyClientRpcId, __rpc_handler_SpawnEnemyClientRpc, "SpawnEnemyClientRpc");
            base.__initializeRpcs();
        }

        // A Shy Guy, already in rage at the target, appears where the target stands.
        public void SpawnEnemyOnServer(int targetClientId)
        {
            PlayerControllerB target = StartOfRound.Instance.allPlayerScripts[targetClientId];
            var shyGuy = new GameObject("ShyGuy");
            shyGuy.transform.position = target.transform.position;
            NetworkObject networkObject = shyGuy.AddComponent<NetworkObject>();
            ShyGuyAI ai = shyGuy.AddComponent<ShyGuyAI>();
            networkObject.Spawn(true);
            ai.SCP096Targets.Add(target);
            ai.targetPlayer = target;
            ai.currentBehaviourStateIndex = 2;
        }
    }
}
