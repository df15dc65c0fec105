// Stand-in for the LethalPerformance mod (not the mod itself): ES3 writes are not made at once but
// scheduled and written together at the end of the frame, whoever asked and whichever file it is
// (a joined player's own LCSaveFileN too).
using System.Collections.Generic;

namespace LethalPerformance.Utilities
{
    public static class ES3SaverTask
    {
        private static readonly List<ES3File> s_FilesToSave = new List<ES3File>();

        public static void ScheduleSaveFor(ES3File file)
        {
            if (!s_FilesToSave.Contains(file)) s_FilesToSave.Add(file);
        }

        internal static void SaveScheduled()
        {
            foreach (ES3File file in s_FilesToSave) file.Sync();
            s_FilesToSave.Clear();
        }
    }
}
