// Stand-in for DunGen's TileSet: a weighted set of tile prefabs.
using UnityEngine;

namespace DunGen
{
    public partial class TileSet : ScriptableObject
    {
        public GameObjectChanceTable TileWeights = new GameObjectChanceTable();
    }
}
