// Stand-in for the FairerFireExits mod (not the mod itself): the fire-exit props of the current
// interior and their depths, kept in static lists. ClearFireExits, run on disconnect, has no null
// checks: the props were destroyed with the level, and touching one throws.
using System.Collections.Generic;
using DunGen;

namespace FairerFireExits.Patches
{
    public static partial class DungeonGeneratorHelper
    {
        // The interior's fire-exit props (DunGen global props).
        public static List<GlobalProp> allFireProps = new List<GlobalProp>();
        // Depth of each fire exit placed so far.
        public static List<float> allExitPlacements = new List<float>();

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
