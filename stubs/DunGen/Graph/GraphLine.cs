// Stand-in for DunGen's GraphLine: a line of the flow and its archetypes.
using System;
using System.Collections.Generic;

namespace DunGen.Graph
{
    [Serializable]
    public partial class GraphLine
    {
        public List<DungeonArchetype> DungeonArchetypes = new List<DungeonArchetype>();
    }
}
