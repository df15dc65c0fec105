// Stand-in for the GeneralImprovements mod (not the mod itself): its network helper. The host tells
// each joining player whether it uses the extra monitors, and the player keeps the host's layout
// only if its own rule (better monitors AND more monitors) gives the same answer. The host sends
// its "better monitors" setting alone: with better monitors on and more monitors off, the player
// refuses the layout at every connection.
using Unity.Netcode;

namespace GeneralImprovements.Utilities
{
    public class NetworkHelper : NetworkBehaviour
    {
        private const uint SyncMonitorsId = 1583904107u;

        // Set on a player that took the host's monitor layout.
        public bool layoutSynced;

        public override void OnNetworkSpawn()
        {
            if (IsServer) NetworkManager.OnClientConnectedCallback += SendMonitors;
        }

        public override void OnNetworkDespawn()
        {
            if (NetworkManager != null) NetworkManager.OnClientConnectedCallback -= SendMonitors;
        }

        private void SendMonitors(ulong clientId)
        {
            if (clientId == NetworkManager.ServerClientId) return;
            var target = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = new[] { clientId } } };
            SyncMonitorsFromHostClientRpc(Plugin.UseBetterMonitors.Value, target);
        }

        [ClientRpc]
        public void SyncMonitorsFromHostClientRpc(bool usingMoreMonitors, ClientRpcParams clientRpcParams = default)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            if (__rpc_exec_stage != __RpcExecStage.Client && (nm.IsServer || nm.IsHost))
            {
                FastBufferWriter w = __beginSendClientRpc(SyncMonitorsId, clientRpcParams, RpcDelivery.Reliable);
                w.WriteValueSafe(in usingMoreMonitors);
                __endSendClientRpc(ref w, SyncMonitorsId, clientRpcParams, RpcDelivery.Reliable);
            }
            if (__rpc_exec_stage != __RpcExecStage.Client || !(nm.IsClient || nm.IsHost)) return;
            __rpc_exec_stage = __RpcExecStage.Send;
            bool mine = Plugin.UseBetterMonitors.Value && Plugin.AddMoreBetterMonitors.Value;
            if (usingMoreMonitors != mine)
            {
                Plugin.MLS.LogError("Monitor sync: host " + (usingMoreMonitors ? "IS" : "IS NOT") + " using more monitors but you "
                    + (mine ? "ARE" : "ARE NOT") + "; keeping your own layout.");
                return;
            }
            layoutSynced = true;
        }

        private static void __rpc_handler_SyncMonitors(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out bool usingMoreMonitors);
            target.__rpc_exec_stage = __RpcExecStage.Client;
            ((NetworkHelper)target).SyncMonitorsFromHostClientRpc(usingMoreMonitors, rpcParams.Client);
            target.__rpc_exec_stage = __RpcExecStage.Send;
        }

        protected override void __initializeRpcs()
        {
            __registerRpc(SyncMonitorsId, __rpc_handler_SyncMonitors, "SyncMonitorsFromHostClientRpc");
            base.__initializeRpcs();
        }
    }
}
