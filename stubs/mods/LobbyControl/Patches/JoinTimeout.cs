// Stand-in for the LobbyControl mod (not the mod itself): its join timeout. When a joining
// player's arrival lasts too long, the host drops that player's connection directly in the
// transport, without telling Netcode (the fault: Netcode keeps the player listed, a ghost that it
// keeps sending to, and the slot stays taken).
using Unity.Netcode;

namespace LobbyControl.Patches
{
    public static class JoinTimeout
    {
        public static void DropTimedOutClient(ulong clientId)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer) return;
            if (!manager.ConnectionManager.ClientIdToTransportIdMap.TryGetValue(clientId, out ulong transportId)) return;
            manager.NetworkConfig.NetworkTransport.DisconnectRemoteClient(transportId);
        }
    }
}
