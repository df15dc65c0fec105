// Stand-in for the Welcome To Ooblterra mod (not the mod itself): the base of its enemies, run by a
// state machine that starts from InitialState. An unfinished enemy (the Lurker) has no state: it
// starts anyway and its Update throws every frame. SetTargetServerRpc is sent by every client that
// picks a target, owner or not: the server takes the last one heard.
using GameNetcodeStuff;
using Unity.Netcode;

namespace Welcome_To_Ooblterra.Enemies
{
    public abstract class WTOEnemy : EnemyAI
    {
        public abstract class BehaviorState
        {
            public abstract void UpdateBehavior(WTOEnemy self);
        }

        private const uint SetTargetServerRpcId = 3712048113u;

        protected BehaviorState ActiveState;

        protected virtual BehaviorState InitialState => null;

        public override void Start()
        {
            base.Start();
            ActiveState = InitialState;
        }

        public override void Update()
        {
            base.Update();
            ActiveState.UpdateBehavior(this);
        }

        [ServerRpc(RequireOwnership = false)]
        public void SetTargetServerRpc(int playerId)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            if (__rpc_exec_stage != __RpcExecStage.Server && (nm.IsClient || nm.IsHost))
            {
                ServerRpcParams p = default;
                FastBufferWriter w = __beginSendServerRpc(SetTargetServerRpcId, p, RpcDelivery.Reliable);
                w.WriteValueSafe(in playerId);
                __endSendServerRpc(ref w, SetTargetServerRpcId, p, RpcDelivery.Reliable);
            }
            if (__rpc_exec_stage != __RpcExecStage.Server || !(nm.IsServer || nm.IsHost)) return;
            __rpc_exec_stage = __RpcExecStage.Send;
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            targetPlayer = playerId >= 0 && playerId < players.Length ? players[playerId] : null;
        }

        private static void __rpc_handler_SetTargetServerRpc(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out int playerId);
            target.__rpc_exec_stage = __RpcExecStage.Server;
            ((WTOEnemy)target).SetTargetServerRpc(playerId);
            target.__rpc_exec_stage = __RpcExecStage.Send;
        }

        protected override void __initializeRpcs()
        {
            __registerRpc(SetTargetServerRpcId, __rpc_handler_SetTargetServerRpc, "SetTargetServerRpc");
            base.__initializeRpcs();
        }
    }
}
