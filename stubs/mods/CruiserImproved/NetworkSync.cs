// Stand-in for the CruiserImproved mod (not the mod itself): its network messages. Cleanup
// unregisters them without any check: when the game closes, the NetworkManager is already
// destroyed (or was never started), and the call fails on a null reference.
using Unity.Netcode;

namespace CruiserImproved.Network
{
    public static class NetworkSync
    {
        public const string SyncMessage = "CruiserImproved_SyncRequest";

        public static void Cleanup()
        {
            NetworkManager.Singleton.CustomMessagingManager.UnregisterNamedMessageHandler(SyncMessage);
        }
    }
}
