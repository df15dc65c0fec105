// Stand-in for the Stranger Things mod (not the mod itself): the portals to the Upside Down,
// opened on the host when a Demogorgon or Henry Creel appears.
using UnityEngine;

namespace StrangerThings.Managers
{
    public static class MapObjectsManager
    {
        public static void SpawnPortalsForServer()
        {
            new GameObject("UpsideDownPortal (StrangerThings)");
        }
    }
}
