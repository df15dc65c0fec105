// Stand-in for the LethalConstellations mod (not the mod itself): the price of a trip to a sector.
// Version 0.3.3 charges the distance from the current sector on every trip, even to a buy-once
// sector already paid.
using System;

namespace LethalConstellations.PluginCore
{
    public static partial class LevelStuff
    {
        // Setting CostPerDistanceUnit.
        public static int CostPerDistanceUnit = 100;

        public static int GetConstPrice(ClassMapper target)
        {
            ClassMapper current = Collections.CurrentConstellationCM;
            float distance = Math.Abs(target.constelPosition - (current != null ? current.constelPosition : 0f));
            return (int)(distance * CostPerDistanceUnit);
        }
    }
}
