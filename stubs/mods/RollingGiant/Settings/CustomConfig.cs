// Stand-in for the Rolling Giant mod (not the mod itself): its settings. SetCurrentAi (also run
// when the game is left) asks NetworkManager.Singleton whether it is the host without checking
// that it still exists: on quit, Singleton is already gone and it throws.
using Unity.Netcode;

namespace RollingGiant.Settings
{
    public class CustomConfig
    {
        // The AI chosen in the settings, and the one in use (the host's).
        public static string AiType = "RollingGiant";
        public static string CurrentAi;

        public static void SetCurrentAi()
        {
            if (NetworkManager.Singleton.IsHost)
            {
                CurrentAi = AiType;
            }
        }
    }
}
