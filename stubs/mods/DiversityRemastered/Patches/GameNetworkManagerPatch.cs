// Stand-in for the Diversity Remastered mod (not the mod itself): its prefix on the game's
// GameNetworkManager.SaveGame, which saves Diversity's data on the host only. It asks Netcode
// whether this game is the host: on quit the network has already stopped, so IsHost is false
// (Diversity's data is never saved), and once NetworkManager.Singleton is gone the prefix fails,
// which skips the game's own save.
using Unity.Netcode;

namespace DiversityRemastered.Patches
{
    public static partial class GameNetworkManagerPatch
    {
        public static void SaveGame()
        {
            if (NetworkManager.Singleton.IsHost)
            {
                DiversityManager.SaveGameData();
            }
        }
    }
}
