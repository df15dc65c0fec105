// Stand-in for the Buttery Fixes mod (not the mod itself): its scrap tracker, which counts only
// the loot it is told about.
using System.Collections.Generic;

namespace ButteryFixes.Utility
{
    public static class ScrapTracker
    {
        public static readonly HashSet<GrabbableObject> Tracked = new HashSet<GrabbableObject>();

        public static void Track(GrabbableObject item, bool add)
        {
            if (add) Tracked.Add(item);
            else Tracked.Remove(item);
        }
    }
}
