// Stand-in for the LethalConstellations mod (not the mod itself): its shared state.
using System.Collections.Generic;
using LethalLevelLoader;

namespace LethalConstellations.PluginCore
{
    public static partial class Collections
    {
        // Every sector of the map.
        public static List<ClassMapper> ConstellationStuff = new List<ClassMapper>();
        // Names of the buy-once sectors the crew has paid for (saved by SaveManager, sent by
        // NetworkThings).
        public static List<string> ConstellationsOTP = new List<string>();
        // The sector the ship is in.
        public static string CurrentConstellation = "";
        public static ClassMapper CurrentConstellationCM;
        // What LethalConstellations charges for each moon (filled by MoonStuff.ModifyMoonPrices).
        public static Dictionary<ExtendedLevel, int> MoonPrices = new Dictionary<ExtendedLevel, int>();
    }
}
