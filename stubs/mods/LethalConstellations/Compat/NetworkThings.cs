// Stand-in for the LethalConstellations mod (not the mod itself): the paid list sent to every
// player. The stand-in's players share one process and one Collections: each gets the list and
// rebuilds its sectors from it.
using System.Collections.Generic;
using LethalConstellations.PluginCore;

namespace LethalConstellations.Compat
{
    public static partial class NetworkThings
    {
        public static void SyncUnlockSet(List<string> unlocks)
        {
            Collections.ConstellationsOTP = new List<string>(unlocks);
            ClassMapper.UpdateConstellationUnlocks();
        }
    }
}
