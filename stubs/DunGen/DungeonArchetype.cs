// Stand-in for DunGen's DungeonArchetype: the tile sets of a line of the flow.
using System.Collections.Generic;
using UnityEngine;

namespace DunGen
{
    public partial class DungeonArchetype : ScriptableObject
    {
        public List<TileSet> TileSets = new List<TileSet>();
        public List<TileSet> BranchCapTileSets = new List<TileSet>();
    }
}
