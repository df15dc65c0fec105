// Stand-in for BepInEx 5 (BepInEx.dll): Paths, the game and BepInEx folders. BepInEx fills them from
// the game executable at start; here the host program gives the game folder to SetRoot.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string ExecutablePath { get; private set; }
        public static string ProcessName { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string CachePath { get; private set; }

        /// <summary>
        /// Not BepInEx API (stand-in only): sets every path from the game folder. executablePath
        /// defaults to the running process. Chainloader.Initialize calls it.
        /// </summary>
        public static void SetRoot(string gameRoot, string executablePath = null)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            ExecutablePath = executablePath ?? Environment.ProcessPath;
            ProcessName = Path.GetFileNameWithoutExtension(ExecutablePath);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            CachePath = Path.Combine(BepInExRootPath, "cache");
        }
    }
}
