// Stand-in for DunGen's TileInstanceSource: creates the tile instances placed by the generator.
using UnityEngine;

namespace DunGen.Generation
{
    public partial class TileInstanceSource
    {
        public Tile SpawnTile(Tile tilePrefab, Vector3 position, Quaternion rotation)
        {
            if (tilePrefab == null)
                return null;
            GameObject instance = Object.Instantiate(tilePrefab.gameObject, position, rotation);
            return instance.GetComponent<Tile>();
        }
    }
}
