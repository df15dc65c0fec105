// Stand-in for the Stranger Things mod (not the mod itself): the spawn of an Upside-Down creature,
// which the mod does whether or not portals were opened this round.
using UnityEngine;

namespace StrangerThings.Patches
{
    public static class EnemyAIPatch
    {
        public static void SpawnUpsideDownEnemy(Vector3 position)
        {
            new GameObject("UpsideDownCreature (StrangerThings)").transform.position = position;
        }
    }
}
