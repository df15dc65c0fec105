// Stand-in for the CustomStoryLogs mod (not the mod itself): its plugin class, which keeps the
// registered story logs and the unlocked ones. On the host, UnlockStoryLogOnServer runs once for
// each player who reports picking up a document: it adds the log without checking (the same log
// once per player) and reads the log by id (KeyNotFoundException for a log that does not exist,
// as other mods' documents ask for). The unlocked logs are saved with the game through
// LethalModDataLib ([ModData]).
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using LethalModDataLib.Attributes;

namespace CustomStoryLogs
{
    [BepInPlugin("CustomStoryLogs", "CustomStoryLogs", "1.5.0")]
    [BepInDependency("MaxWasUnavailable.LethalModDataLib")]
    public class CustomStoryLogs : BaseUnityPlugin
    {
        // Registered logs: id -> title.
        public static Dictionary<int, string> logs = new Dictionary<int, string>();
        [ModData] public static List<int> unlockedLogs = new List<int>();
        private static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
        }

        public static void UnlockStoryLogOnServer(int logID)
        {
            unlockedLogs.Add(logID);
            string title = logs[logID];
            Log.LogInfo("Unlocked log " + logID + " (" + title + ")");
        }
    }
}
