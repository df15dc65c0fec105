// Stand-in for DunGen's DungeonGenerator: the flow it builds, the dungeon it built, its length
// multiplier, and the global-prop pass.
using System.Collections.Generic;
using DunGen.Graph;
using UnityEngine;

namespace DunGen
{
    public partial class DungeonGenerator
    {
        public DungeonFlow DungeonFlow;
        public Dungeon CurrentDungeon;
        public float LengthMultiplier = 1f;

        // Each global-prop group of the flow keeps at most Count.Max of the props found in the
        // dungeon's tiles; the others are removed. A group with no prop in the dungeon gets none.
        public void ProcessGlobalProps()
        {
            if (DungeonFlow == null || CurrentDungeon == null)
                return;
            foreach (DungeonFlow.GlobalPropSettings settings in DungeonFlow.GlobalProps)
            {
                if (settings == null)
                    continue;
                List<GlobalProp> props = new List<GlobalProp>();
                foreach (Tile tile in CurrentDungeon.AllTiles)
                    foreach (GlobalProp prop in tile.GetComponentsInChildren<GlobalProp>(true))
                        if (prop.PropGroupID == settings.ID)
                            props.Add(prop);
                int max = settings.Count != null ? settings.Count.Max : props.Count;
                for (int i = max; i < props.Count; i++)
                    Object.Destroy(props[i].gameObject);
            }
        }
    }
}
