// Stand-in for the YPlay Boombox mod (not the mod itself): its prefix on the game's Disconnect.
// It stops every player's music, then unregisters the mod's message without any check: at
// shutdown the network is already stopped, the prefix throws, and the game's Disconnect never
// runs.
using Unity.Netcode;
using UnityEngine;
using YPlay.controller;

namespace YPlay.patches
{
    public static class GameNetworkManagerPatch
    {
        public const string SyncMessage = "YPlay_Sync";

        public static void DisconnectPrefix()
        {
            foreach (Controller c in Object.FindObjectsOfType<Controller>())
            {
                foreach (AudioSource source in c.GetComponents<AudioSource>()) source.Stop();
            }
            NetworkManager.Singleton.CustomMessagingManager.UnregisterNamedMessageHandler(SyncMessage);
        }
    }
}
