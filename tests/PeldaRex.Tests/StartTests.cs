using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace PeldaRex.Tests
{
    // The start itself: both plugins load, the settings file is written and read back,
    // PluginAvance's keys, the reload and the quit paths.
    [Collection("game")]
    public class StartTests
    {
        private readonly GameFixture _game;
        public StartTests(GameFixture game) { _game = game; }

        // Every Apply/ApplyLate call of the plugin, as (label, id), read from its source.
        internal static (string label, string id)[] Fixes([System.Runtime.CompilerServices.CallerFilePath] string here = null)
        {
            string source = File.ReadAllText(Path.Combine(Path.GetDirectoryName(here), "..", "..", "src", "Plugin.2.cs"));
            // A label may go on with a value ("… (" + seconds + " s)"): its first text is kept.
            return Regex.Matches(source, "\\bApply(?:Late)?\\(\"((?:[^\"\\\\]|\\\\.)*)\"[^;]*?, \"([a-z0-9]+)\", ")
                .Select(m => (Regex.Unescape(m.Groups[1].Value), m.Groups[2].Value)).ToArray();
        }

        [Fact]
        public void BothPluginsLoad_AvanceFirst()
        {
            Assert.IsType<PluginAvance>(Chainloader.PluginInfos[PluginAvance.Guid].Instance);
            Assert.IsType<Plugin>(Chainloader.PluginInfos[Plugin.Guid].Instance);
            string log = _game.Log;
            int avance = log.IndexOf("Avant les autres mods : recherches corrigées posées pour", StringComparison.Ordinal);
            int main = log.IndexOf("Correctifs immédiats posés en", StringComparison.Ordinal);
            Assert.True(avance >= 0 && main > avance, log);
            Assert.Contains("Correctifs tardifs posés en", log);
        }

        [Fact]
        public void SettingsFileHoldsEveryEntry_AndEveryFixLogsItsState()
        {
            var config = ((BaseUnityPlugin)Chainloader.PluginInfos[Plugin.Guid].Instance).Config;
            string section = null;
            var written = new System.Collections.Generic.List<ConfigDefinition>();
            foreach (string line in File.ReadAllLines(_game.ConfigFile))
            {
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && line.Contains(" = ")) written.Add(new ConfigDefinition(section, line.Substring(0, line.IndexOf(" = "))));
            }
            Assert.True(config.Count > 250);
            Assert.Equal(config.Count, written.Count);
            Assert.All(written, key => Assert.True(config.ContainsKey(key), key.Section + "/" + key.Key));
            string log = _game.Log;
            var fixes = Fixes();
            Assert.Equal(274, fixes.Length);
            var silent = fixes.Where(f => !Regex.IsMatch(log, Regex.Escape(f.label) + ".* : ")).Select(f => f.id).ToArray();
            Assert.True(silent.Length == 0, "sans ligne d'état : " + string.Join(", ", silent));
        }

        // A setting written false before the start is read back and its fix stays off;
        // PluginAvance reads its own three keys from the same file; the real quit at the end of
        // the start command (here the normal one, where Unity destroys every object) leaves the
        // patches in place: OnDestroy unpatches nothing.
        [Fact]
        public void SettingsWrittenBeforeStart_AreReadBack_AndQuitKeepsPatches()
        {
            string output = GameFixture.RunGame(root => File.WriteAllText(
                Path.Combine(root, "BepInEx", "config", "QuareriaCompany.PeldaRex.cfg"),
                "[StrangerThings]\nUpsideDownOnlyWithDemogorgonOrHenry = false\n\n" +
                "[ButteRyBalance]\nFixScrapCountWithLategameUpgrades = false\n\n" +
                "[EnemySoundFixes]\nFixTulipSnakeChuckle = false\n\n" +
                "[LategameUpgrades]\nFixTurboTankWithButteRyBalance = false\n\n" +
                "[Fermeture]\nFreeSoundsAndQuitWithoutUnityCleanup = false\n"));
            string label = Fixes().First(f => f.id == "upsidedown").label;
            Assert.Contains(label + " : désactivé dans la config.", output);
            Assert.DoesNotContain(Fixes().First(f => f.id == "scan").label + " : désactivé", output);
            // All three early fixes off: nothing left to wait for.
            Assert.Contains("Avant les autres mods : recherches corrigées posées pour rien encore.", output);
            Assert.Contains("recherches corrigées posées pour rien encore ; le reste à l'arrivée de ces mods.", _game.Log);
            Assert.DoesNotContain("ancienne version arrêtée", output);
        }

        // A reload while a round runs: OnDestroy of the old copy removes the late fixes' patches
        // only, and the new copy skips the immediate fixes (already in place) and puts the late
        // ones back.
        [Fact]
        public void Reload_RemovesLateFixes_AndNewCopySkipsImmediateOnes()
        {
            var fixes = Fixes();
            string Owner(string id) => "QuareriaCompany.PeldaRex." + id;
            int Patches(string id) => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Owner(id)));
            const string immediate = "netdiag", late = "ghosts";
            int immediateBefore = Patches(immediate);
            Assert.True(immediateBefore > 0);
            var manager = ((Component)Chainloader.PluginInfos[Plugin.Guid].Instance).gameObject;
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            try
            {
                UnityEngine.Object.DestroyImmediate((UnityEngine.Object)Chainloader.PluginInfos[Plugin.Guid].Instance);
                Assert.Contains("ancienne version arrêtée (rechargement)", _game.Log);
                Assert.Equal(immediateBefore, Patches(immediate));
                Assert.Equal(0, Patches(late));

                manager.AddComponent<Plugin>();
                EngineHost.Frame();
                Assert.Contains("Fixes RECHARGÉ en pleine partie", _game.Log);
                Assert.Equal(immediateBefore, Patches(immediate));
                Assert.True(Patches(late) > 0);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(round.gameObject);
            }
        }
    }
}
