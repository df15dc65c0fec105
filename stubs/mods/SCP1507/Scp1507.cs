// Stand-in for the SCP-1507 mod (not the mod itself): the flamingo. On the host, the alpha calls a
// new flamingo into its flock and sends its dance before spawning it: the RPC of an object not yet
// on the network reaches no one, and the new flamingo never dances.
using Unity.Netcode;
using UnityEngine;

namespace SCP1507.SCP1507
{
    public class Scp1507 : EnemyAI
    {
        private const uint PlayAnimationClientRpcId = 1507001u;

        // The flock's flamingo, that the alpha calls in.
        public GameObject flamingoPrefab;

        // Host: a new flamingo two metres to the alpha's right, dancing the given dance.
        public Scp1507 SummonFlamingo(string dance)
        {
            GameObject go = Instantiate(flamingoPrefab, transform.position + transform.right * 2f, transform.rotation);
            Scp1507 flamingo = go.GetComponent<Scp1507>();
            flamingo.PlayAnimationClientRpc(dance, true);
            go.GetComponent<NetworkObject>().Spawn(true);
            return flamingo;
        }

        // Every client: the animator's bool of that name set to the value.
        [ClientRpc]
        public void PlayAnimationClientRpc(string animationName, bool value)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            if (__rpc_exec_stage != __RpcExecStage.Client && (nm.IsServer || nm.IsHost))
            {
                ClientRpcParams p = default;
                FastBufferWriter w = __beginSendClientRpc(PlayAnimationClientRpcId, p, RpcDelivery.Reliable);
                w.WriteValueSafe(animationName);
                w.WriteValueSafe(in value);
                __endSendClientRpc(ref w, PlayAnimationClientRpcId, p, RpcDelivery.Reliable);
            }
            if (__rpc_exec_stage != __RpcExecStage.Client || !(nm.IsClient || nm.IsHost)) return;
            __rpc_exec_stage = __RpcExecStage.Send;
            creatureAnimator.SetBool(animationName, value);
        }

        private static void __rpc_handler_PlayAnimationClientRpc(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out string animationName);
            reader.ReadValueSafe(out bool value);
            target.__rpc_exec_stage = __RpcExecStage.Client;
            ((Scp1507)target).PlayAnimationClientRpc(animationName, value);
            target.__rpc_exec_stage = __RpcExecStage.Send;
        }

        protected override void __initializeRpcs()
        {
            __registerRpc(PlayAnimationClientRpcId, __rpc_handler_PlayAnimationClientRpc, "PlayAnimationClientRpc");
            base.__initializeRpcs();
        }
    }
}
