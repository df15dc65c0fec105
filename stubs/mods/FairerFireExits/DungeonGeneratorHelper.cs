// Stand-in for the FairerFireExits mod (not the mod itself): the fire-exit props of the current
// interior and their depths, kept in static lists. PlaceFireOptimally only takes a slot strictly
// farther (in path depth) than the entrance and the exits already placed: when every free slot is
// in the entrance room, no fire exit is placed. ClearFireExits, run on disconnect, has no null
// checks: the props were destroyed with the level, and touching one throws.
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace FairerFireExits.Patches
{
    public static partial class DungeonGeneratorHelper
    {
        // The interior's fire-exit props (DunGen global props).
        public static List<GlobalProp> allFireProps = new List<GlobalProp>();
        // Depth of each fire exit placed so far.
        public static List<float> allExitPlacements = new List<float>();

        // Turns on the free fire-exit prop whose room is deepest away from the entrance (depth 0)
        // and from the exits already placed, and records its depth.
        public static void PlaceFireOptimally()
        {
            GlobalProp best = null;
            float bestGap = 0f, bestDepth = 0f;
            foreach (GlobalProp prop in allFireProps)
            {
                if (prop.gameObject.activeSelf) continue;
                float depth = prop.GetComponentInParent<Tile>().Placement.NormalizedPathDepth;
                float gap = depth;
                foreach (float placed in allExitPlacements) gap = Mathf.Min(gap, Mathf.Abs(depth - placed));
                if (gap > bestGap)
                {
                    best = prop;
                    bestGap = gap;
                    bestDepth = depth;
                }
            }
            if (best == null) return;
            best.gameObject.SetActive(true);
            allExitPlacements.Add(bestDepth);
        }

        // Switches every fire-exit prop back on (the interior's own state), then forgets them.
        public static void ClearFireExits()
        {
            foreach (GlobalProp prop in allFireProps)
            {
                prop.gameObject.SetActive(true);
            }
            allFireProps.Clear();
            allExitPlacements.Clear();
        }
    }
}
