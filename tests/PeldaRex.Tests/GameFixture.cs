using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Game;
using UnityEngine;
using Xunit;

namespace PeldaRex.Tests
{
    // Boots the game stand-in once per run, exactly as the README's start command does (Harmony
    // patches are process-wide). Every test class joins the "game" collection, so tests run one
    // at a time on the one engine.
    public sealed class GameFixture
    {
        public GameFixture()
        {
            string root = Path.Combine(Path.GetTempPath(), "peldarex-tests-" + Guid.NewGuid().ToString("N"));
            // The player's own settings, written before the start: the LAN timeout is off (0) by
            // default.
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "QuareriaCompany.PeldaRex.cfg"), "[Reseau]\nLanDisconnectTimeoutSeconds = 45\n");
            GameHost.Boot(root);
        }

        public string Log => ReadShared(GameHost.LogPath);
        // What the log gained since it was `from` characters long.
        public string LogSince(int from) { string log = Log; return log.Length > from ? log.Substring(from) : ""; }
        public string ConfigFile => Path.Combine(GameHost.Root, "BepInEx", "config", "QuareriaCompany.PeldaRex.cfg");

        // Unity's log messages of one type while `act` runs.
        public static List<string> Messages(LogType type, Action act)
        {
            var seen = new List<string>();
            Application.LogCallback onLog = (text, stack, t) => { if (t == type) seen.Add(text); };
            Application.logMessageReceived += onLog;
            try { act(); }
            finally { Application.logMessageReceived -= onLog; }
            return seen;
        }

        // Generates a floor on a RoundManager of its own (asleep: no light routine).
        public static void GenerateFloor()
        {
            RoundManager previous = RoundManager.Instance;
            var go = new GameObject("PeldaRex.Tests.RoundManager");
            go.SetActive(false);
            try
            {
                RoundManager.Instance = go.AddComponent<RoundManager>();
                RoundManager.Instance.GenerateNewFloor();
            }
            finally
            {
                RoundManager.Instance = previous;
                UnityEngine.Object.DestroyImmediate(go);
            }
        }

        // The menu's NetworkManager hosts (its connection fingerprint recomputed for this session's
        // prefabs).
        public static Unity.Netcode.NetworkManager StartHost()
        {
            Unity.Netcode.NetworkManager host = Unity.Netcode.NetworkManager.Singleton;
            host.NetworkConfig.ClearConfigHash();
            Assert.True(host.StartHost());
            return host;
        }

        // Ends a network session started by a test: every peer shut down, the shutdown finished.
        public static void EndSession()
        {
            Unity.Netcode.NetcodeHost.Reset();
            EngineHost.Frame();
        }

        // The log file stays open for writing while the game runs.
        public static string ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        // Runs the README's start command (the built Game program) on a game folder of its own
        // and returns what it prints; `prepare` may write files into that folder first.
        public static string RunGame(Action<string> prepare)
        {
            string root = Path.Combine(Path.GetTempPath(), "peldarex-run-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            prepare(root);
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Game.dll")}\" \"{root}\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            using (Process p = Process.Start(start))
            {
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, output);
                return output;
            }
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
