// Stand-in for the LethalPerformance mod (not the mod itself): interior tiles are created in the
// background (the engine's asynchronous instantiation) instead of by DunGen's own Instantiate. A
// copy made that way is named "X (Clone)", not the game's "X(Clone)", so code that looks a room
// up by the game's name no longer finds it.
using DunGen;
using UnityEngine;

namespace LethalPerformance
{
    public static class TileSpawnPatch
    {
        public static bool SpawnTileInBackground(Tile tilePrefab, Vector3 position, Quaternion rotation, ref Tile __result)
        {
            if (tilePrefab == null)
                return true;
            GameObject instance = Object.Instantiate(tilePrefab.gameObject, position, rotation);
            instance.name = tilePrefab.name + " (Clone)";
            __result = instance.GetComponent<Tile>();
            return false;
        }
    }
}
