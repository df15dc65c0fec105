// Stand-in for the LegaFusionCore mod (not the mod itself): its RoundManager patch, which places
// the Upside-Down items with the regular scrap of every round, portals or not (host).
using UnityEngine;

namespace LegaFusionCore.Patches
{
    public static class RoundManagerPatch
    {
        // Postfix of RoundManager.SpawnScrapInLevel (host).
        public static void SpawnScrapInLevelPostfix()
        {
            SpawnNewItems();
        }

        // Places the Upside-Down items in the level.
        public static void SpawnNewItems()
        {
            new GameObject("UpsideDownItem (LegaFusionCore)");
        }
    }
}
