// Stand-in for the LethalConstellations mod (not the mod itself): the current sector when a save is
// loaded, and moving the ship's sector. Fault included: on load (InitCurrent) the saved current
// sector is not read, so the host's current sector stays blank until the first flight.
using System;

namespace LethalConstellations.PluginCore
{
    public static partial class SaveManager
    {
        public static void InitCurrent()
        {
            // Only an already known sector is looked up again; a blank one waits for a flight.
            if (string.IsNullOrEmpty(Collections.CurrentConstellation)) return;
            Collections.CurrentConstellationCM = Collections.ConstellationStuff.Find(c => c.consName == Collections.CurrentConstellation);
        }
    }

    public static partial class LevelStuff
    {
        // The ship arrives at a moon of the given sector.
        public static void AdjustToNewConstellation(string moonName, string constellation)
        {
            Collections.CurrentConstellation = constellation;
            Collections.CurrentConstellationCM = Collections.ConstellationStuff.Find(c => string.Equals(c.consName, constellation, StringComparison.OrdinalIgnoreCase));
        }

        // The mod's default sector: the first of the map.
        public static void DefaultConstellation()
        {
            if (Collections.ConstellationStuff.Count == 0) return;
            AdjustToNewConstellation("Gordion", Collections.ConstellationStuff[0].consName);
        }
    }
}
