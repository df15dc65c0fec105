// Stand-in for the LethalConstellations mod (not the mod itself): the route of each moon set from
// the sector the ship is in. Fault included: every moon of the current sector is opened, including
// a Wesley's Moons campaign moon not found yet, and every other moon closed, including one already
// unlocked.
using LethalLevelLoader;

namespace LethalConstellations.PluginCore
{
    public static partial class LevelStuff
    {
        public static void AdjustExtendedLevel(string levelName, ClassMapper constellation, bool thisConstellation)
        {
            ExtendedLevel level = PatchedContent.ExtendedLevels.Find(l => l != null && l.NumberlessPlanetName == levelName);
            if (level == null) return;
            level.IsRouteLocked = !thisConstellation;
            level.IsRouteHidden = !thisConstellation;
        }
    }
}
