// Stand-in for the Stranger Things mod (not the mod itself): its RoundManager patch, which places
// the mirror copies of the Upside Down with the regular scrap of every round, portals or not
// (host).
using UnityEngine;

namespace StrangerThings.Patches
{
    public static class RoundManagerPatch
    {
        // Postfix of RoundManager.SpawnScrapInLevel (host).
        public static void SpawnScrapInLevelPostfix()
        {
            SpawnMirrorObjects();
        }

        // Places the mirror copies of the level in the Upside Down.
        public static void SpawnMirrorObjects()
        {
            new GameObject("UpsideDownMirror (StrangerThings)");
        }
    }
}
