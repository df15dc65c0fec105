// Stand-in for DunGen's DungeonFlow: the plan of an interior (its lines, nodes and global-prop
// groups).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DunGen.Graph
{
    public partial class DungeonFlow : ScriptableObject
    {
        public List<GraphLine> Lines = new List<GraphLine>();
        public List<GraphNode> Nodes = new List<GraphNode>();
        public List<GlobalPropSettings> GlobalProps = new List<GlobalPropSettings>();

        // How many props of one global-prop group the dungeon keeps.
        [Serializable]
        public partial class GlobalPropSettings
        {
            public int ID;
            public IntRange Count = new IntRange(0, 1);

            public GlobalPropSettings()
            {
            }

            public GlobalPropSettings(int id, IntRange count)
            {
                ID = id;
                Count = count;
            }
        }
    }
}
