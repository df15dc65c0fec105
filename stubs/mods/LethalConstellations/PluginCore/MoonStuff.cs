// Stand-in for the LethalConstellations mod (not the mod itself): moon prices set from the mod's
// own settings, over LethalLevelLoader's route prices, whatever the crew already paid.
using System.Collections.Generic;
using LethalLevelLoader;

namespace LethalConstellations.PluginCore
{
    public static partial class MoonStuff
    {
        // Price of each moon in the mod's settings, by numberless name.
        public static Dictionary<string, int> ConfigPrices = new Dictionary<string, int>();

        public static void ModifyMoonPrices()
        {
            foreach (ExtendedLevel level in PatchedContent.ExtendedLevels)
            {
                if (level == null || !ConfigPrices.TryGetValue(level.NumberlessPlanetName, out int price)) continue;
                Collections.MoonPrices[level] = price;
                level.RoutePrice = price;
            }
        }
    }
}
