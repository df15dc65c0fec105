// Stand-in for the LethalConstellations mod (not the mod itself): the paid sectors kept in the
// game's save file.
using System.Collections.Generic;

namespace LethalConstellations.PluginCore
{
    public static partial class SaveManager
    {
        public const string UnlocksKey = "LethalConstellations_Unlocks";

        public static void SaveUnlocks(List<string> unlocks)
        {
            if (GameNetworkManager.Instance == null || !GameNetworkManager.Instance.isHostingGame) return;
            ES3.Save(UnlocksKey, new List<string>(unlocks), GameNetworkManager.Instance.currentSaveFileName);
        }
    }
}
