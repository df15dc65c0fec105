// Stand-in for the Wesley's Moons mod (not the mod itself): its list of campaign moons (which are
// locked until found, and their scenes), and the tape player that unlocks (or relocks) a moon.
// The tape only changes the moon's route through LethalLevelLoader; with LethalConstellations, the
// next sector adjustment sets it back (the fault the fix corrects lies there).
using System.Collections.Generic;
using LethalLevelLoader;
using UnityEngine;

namespace WesleyMoonScripts.ScriptableObjects
{
    public partial class WesleyLevelInfo
    {
        public bool forceLock;
        public string sceneName;
        public string NumberlessName { get; set; }
    }

    public partial class WesleyProgressionIntegration : ScriptableObject
    {
        public static List<WesleyLevelInfo> AllLevels = new List<WesleyLevelInfo>();
    }
}

namespace WesleyMoonScripts.Components
{
    public partial class LevelCassetteLoader : MonoBehaviour
    {
        public string levelName;
        // False: this tape locks its moon again.
        public bool unlockLevel = true;

        public bool GetExtendedLevel(out ExtendedLevel level)
        {
            level = PatchedContent.ExtendedLevels.Find(l => l != null && l.NumberlessPlanetName == levelName);
            return level != null;
        }

        // The projector at Galetry plays a tape.
        public static void LoadCassette(LevelCassetteLoader cassette)
        {
            if (!cassette.GetExtendedLevel(out ExtendedLevel level)) return;
            level.IsRouteLocked = !cassette.unlockLevel;
            level.IsRouteHidden = !cassette.unlockLevel;
        }
    }
}
