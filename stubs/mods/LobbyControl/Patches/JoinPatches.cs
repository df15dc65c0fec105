// Stand-in for the LobbyControl mod (not the mod itself), its faulty 2.6.0 build: the host tells a
// joining player to reset its player values (the fix for invisible players) with a named message,
// but sends it under the name of the "reorder the radar" message, so the reset never happens. On
// the joining side, the reset clears what the player object kept of the slot's last occupant.
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;

namespace LobbyControl.Patches
{
    public static class JoinPatches
    {
        public const string ResetPlayerValuesMessage = "LobbyControl.ResetPlayerValues";
        public const string ReorderRadarMessage = "LobbyControl.ReorderRadar";

        // Radar reorders done (the reorder itself is not modelled).
        public static int RadarReorders;

        // Offline (no network session) there is nothing to register on.
        public static void RegisterMessages()
        {
            CustomMessagingManager messages = NetworkManager.Singleton.CustomMessagingManager;
            if (messages == null) return;
            messages.RegisterNamedMessageHandler(ResetPlayerValuesMessage, (sender, reader) => ResetPlayerValues());
            messages.RegisterNamedMessageHandler(ReorderRadarMessage, (sender, reader) => RadarReorders++);
        }

        private static void ResetPlayerValues()
        {
            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
            player.isPlayerDead = false;
            player.isInsideFactory = false;
            player.inSpecialInteractAnimation = false;
        }

        public static void SendResetPlayerValues(ulong clientId)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer) return;
            var writer = new FastBufferWriter(sizeof(ulong), Allocator.Temp);
            using (writer)
            {
                writer.WriteValueSafe(in clientId);
                manager.CustomMessagingManager.SendNamedMessage(ReorderRadarMessage, clientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }
    }
}
