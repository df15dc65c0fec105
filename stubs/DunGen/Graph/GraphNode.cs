// Stand-in for DunGen's GraphNode: a node of the flow and its tile sets.
using System;
using System.Collections.Generic;

namespace DunGen.Graph
{
    [Serializable]
    public partial class GraphNode
    {
        public List<TileSet> TileSets = new List<TileSet>();
    }
}
