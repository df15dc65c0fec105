// Stand-in for the FairerFireExits mod (not the mod itself): its prefix on DunGen's global-prop
// pass. It lists the dungeon's fire-exit props (group 1231) with their tile's depth, switches them
// all off and keeps the deepest one. It only sees the props already in the dungeon when it runs:
// with none, no fire exit is kept.
using DunGen;

namespace FairerFireExits.Patches
{
    public static class ProcessGlobalPropsPatch
    {
        public static void Prefix(DungeonGenerator __instance)
        {
            if (__instance.CurrentDungeon == null)
                return;
            GlobalProp deepest = null;
            float depth = -1f;
            foreach (Tile tile in __instance.CurrentDungeon.AllTiles)
                foreach (GlobalProp prop in tile.GetComponentsInChildren<GlobalProp>(true))
                {
                    if (prop.PropGroupID != 1231)
                        continue;
                    DungeonGeneratorHelper.allFireProps.Add(prop);
                    prop.gameObject.SetActive(false);
                    if (tile.Placement.NormalizedPathDepth > depth)
                    {
                        deepest = prop;
                        depth = tile.Placement.NormalizedPathDepth;
                    }
                }
            if (deepest == null)
                return;
            deepest.gameObject.SetActive(true);
            DungeonGeneratorHelper.allExitPlacements.Add(depth);
        }
    }
}
