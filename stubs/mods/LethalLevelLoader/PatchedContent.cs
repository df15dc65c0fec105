// Stand-in for the LethalLevelLoader mod (not the mod itself): the content it knows, here the moons
// (one ExtendedLevel per SelectableLevel, vanilla and modded).
using System.Collections.Generic;

namespace LethalLevelLoader
{
    public static partial class PatchedContent
    {
        public static List<ExtendedLevel> ExtendedLevels { get; internal set; } = new List<ExtendedLevel>();
    }
}
