using System.Collections.Generic;
using System.IO;
using System.Linq;
using CruiserImproved.Network;
using DunGen;
using FairerFireExits.Patches;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace PeldaRex.Tests.Jobs
{
    // Jobs on the game itself (death penalty, scrap, soccer ball, ship shadows, terminal caret) and
    // the disconnect and quit errors (lightning, CruiserImproved, FairerFireExits, YPlay, quit).
    [Collection("game")]
    public class GameTests : CreatingTest
    {
        private readonly GameFixture _game;
        public GameTests(GameFixture game) { _game = game; }

        // 8 players: half the game's rate (10 % per death, 4 % per body), texts as the game writes them.
        [Fact]
        public void penalty()
        {
            try
            {
                New<StartOfRound>().connectedPlayersAmount = 7;
                var terminal = New<Terminal>();
                terminal.groupCredits = 1000;
                var hud = New<HUDManager>();
                hud.statsUIElements.penaltyAddition = New<TextMeshProUGUI>();
                hud.statsUIElements.penaltyTotal = New<TextMeshProUGUI>();

                hud.ApplyPenalty(3, 1);

                Assert.Equal(1000 - 100 - 100 - 40, terminal.groupCredits);
                Assert.Equal("3 casualties: -20%\n(1 bodies recovered)", hud.statsUIElements.penaltyAddition.text);
                Assert.Equal("DUE: $240", hud.statsUIElements.penaltyTotal.text);
            }
            finally
            {
                DestroyCreated();
            }
        }

        // Host only: with 10 players in a dungeon of size 2, at least 7 × 2 items, times 1.5 for
        // the players; the level and the multipliers are as before once the map is built.
        [Fact]
        public void scrap()
        {
            var item = ScriptableObject.CreateInstance<Item>();
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            _created.Add(item);
            _created.Add(level);
            try
            {
                New<StartOfRound>().connectedPlayersAmount = 9;
                item.itemName = "Ferraille de test";
                item.isScrap = true;
                item.minValue = 40;
                item.maxValue = 80;
                item.spawnPrefab = EngineHost.MakePrefab(New<GrabbableObject>().gameObject);
                item.spawnPrefab.GetComponent<GrabbableObject>().itemProperties = item;
                level.PlanetName = "41 Experimentation";
                level.riskLevel = "B";
                level.minScrap = 8;
                level.maxScrap = 12;
                level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = item, rarity = 50 });
                var round = New<RoundManager>();
                round.currentLevel = level;
                round.dungeonGenerator = New<RuntimeDungeon>();
                round.dungeonGenerator.Generator.LengthMultiplier = 2f;
                GrabbableObject[] Spawned() => Object.FindObjectsOfType<GrabbableObject>().Where(g => g.itemProperties == item).ToArray();

                // Not the host: the level's own numbers (8 to 11 items).
                round.SpawnScrapInLevel();
                GrabbableObject[] before = Spawned();
                Assert.InRange(before.Length, 8, 11);
                foreach (GrabbableObject g in before) Object.DestroyImmediate(g.gameObject);

                NetworkManager.Singleton.StartHost();
                round.SpawnScrapInLevel();
                GrabbableObject[] after = Spawned();
                _created.AddRange(after.Select(g => g.gameObject));

                Assert.True(after.Length >= 21, after.Length + " objets");
                Assert.Equal((8, 12, 1f, 0.4f), (level.minScrap, level.maxScrap, round.scrapAmountMultiplier, round.scrapValueMultiplier));
                Assert.Contains("Objets sur 41 Experimentation (taille 2, 10 joueurs) : minimum de 14 appliqué", _game.Log);
            }
            finally
            {
                NetworkManager.Singleton.Shutdown();
                EngineHost.Frame();
                DestroyCreated();
            }
        }

        // A player still joining (no local player yet) kicks nothing and runs no client RPC.
        [Fact]
        public void soccerjoin()
        {
            var gnm = GameNetworkManager.Instance;
            PlayerControllerB local = gnm.localPlayerController;
            gnm.localPlayerController = null;
            try
            {
                var ball = New<SoccerBallProp>();
                ball.transform.position = Vector3.zero;

                ball.BeginKickBall(new Vector3(-1f, 0f, 0f), false);
                ball.KickBallClientRpc(new Vector3(5f, 0f, 0f), 1, false, true);

                Assert.Equal(Vector3.zero, ball.transform.position);
                Assert.False(ball.isInShipRoom);
                Assert.Contains("Ballon de foot : frappe ignorée pendant l'arrivée du joueur", _game.Log);
            }
            finally
            {
                gnm.localPlayerController = local;
                DestroyCreated();
            }
        }

        // A bolt destroyed before its Start (same frame) goes without an error.
        [Fact]
        public void lightning()
        {
            List<string> errors = GameFixture.Messages(LogType.Exception, () =>
            {
                var bolt = new GameObject("Éclair");
                bolt.AddComponent<LightningBoltScript>();
                Object.DestroyImmediate(bolt);
            });

            Assert.Empty(errors);
            Assert.Contains("Éclair jamais démarré détruit sans erreur (jeu de base).", _game.Log);
        }

        // CruiserImproved's cleanup at quit, with the network not running: skipped, no error.
        [Fact]
        public void cruiserquit()
        {
            Assert.Null(NetworkManager.Singleton.CustomMessagingManager);

            NetworkSync.Cleanup();

            Assert.Contains("CruiserImproved : NetworkManager déjà détruit à la fermeture, nettoyage réseau sauté", _game.Log);
        }

        // FairerFireExits' reset on disconnect: a prop destroyed with the level is taken out
        // first; with a list missing, the reset is skipped.
        [Fact]
        public void ffequit()
        {
            List<float> placements = DungeonGeneratorHelper.allExitPlacements;
            try
            {
                var prop = New<GlobalProp>();
                DungeonGeneratorHelper.allFireProps.Add(prop);
                DungeonGeneratorHelper.allExitPlacements.Add(12f);
                Object.DestroyImmediate(prop.gameObject);

                DungeonGeneratorHelper.ClearFireExits();

                Assert.Empty(DungeonGeneratorHelper.allFireProps);
                Assert.Empty(DungeonGeneratorHelper.allExitPlacements);
                Assert.Contains("Fairer Fire Exits : 1 emplacement(s) de sortie déjà détruit(s) retiré(s) avant sa remise à zéro", _game.Log);

                DungeonGeneratorHelper.allExitPlacements = null;
                DungeonGeneratorHelper.ClearFireExits();
            }
            finally
            {
                DungeonGeneratorHelper.allFireProps.Clear();
                DungeonGeneratorHelper.allExitPlacements = placements;
                DestroyCreated();
            }
        }

        // The README's start quits at the main menu: the quit fix frees the sounds created since
        // the launch (the Motion Tracker's trial sounds, read at the plugin's start) and ends the
        // process inside Application.quitting, before Unity destroys the objects
        // (CruiserImproved's OnDestroy never runs). With its setting off, Unity's normal quit
        // destroys them.
        [Fact]
        public void quit()
        {
            const string cruiser = "CruiserImproved : NetworkManager déjà détruit à la fermeture";
            string fast = GameFixture.RunGame(root =>
            {
                string plugins = Path.Combine(root, "BepInEx", "plugins");
                Directory.CreateDirectory(plugins);
                File.WriteAllBytes(Path.Combine(plugins, "tracker_sweep.wav"), Wav(441));
                File.WriteAllBytes(Path.Combine(plugins, "tracker_contact.wav"), Wav(220));
                File.WriteAllText(Path.Combine(root, "BepInEx", "config", "QuareriaCompany.PeldaRex.cfg"), "[MotionTracker]\nPulseWavSounds = true\n");
            });
            Assert.Contains("son d'essai « tracker_contact.wav » chargé", fast);
            Assert.Contains("Fermeture : 2 son(s) créé(s) pendant la partie libéré(s), 0 source(s) arrêtée(s) ; arrêt du jeu sans le nettoyage final d'Unity.", fast);
            Assert.DoesNotContain(cruiser, fast);

            string normal = GameFixture.RunGame(root => File.WriteAllText(
                Path.Combine(root, "BepInEx", "config", "QuareriaCompany.PeldaRex.cfg"),
                "[Fermeture]\nFreeSoundsAndQuitWithoutUnityCleanup = false\n"));
            Assert.Contains("Sons libérés et fermeture sans crash : désactivé (FreeSoundsAndQuitWithoutUnityCleanup = false)", normal);
            Assert.DoesNotContain("Fermeture : ", normal);
            Assert.Contains(cruiser, normal);
        }

        // A silent mono 16-bit WAV file of `samples` samples at 44.1 kHz.
        private static byte[] Wav(int samples)
        {
            var stream = new MemoryStream();
            using (var w = new BinaryWriter(stream))
            {
                w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                w.Write(36 + samples * 2);
                w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16);
                w.Write((short)1);
                w.Write((short)1);
                w.Write(44100);
                w.Write(44100 * 2);
                w.Write((short)2);
                w.Write((short)16);
                w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                w.Write(samples * 2);
                w.Write(new byte[samples * 2]);
            }
            return stream.ToArray();
        }

        // Leaving with the network already stopped: YPlay's prefix fails, the game's disconnect
        // still runs.
        [Fact]
        public void yplayquit()
        {
            var gnm = GameNetworkManager.Instance;
            PlayerControllerB local = gnm.localPlayerController;
            bool hosting = gnm.isHostingGame;
            Assert.Null(NetworkManager.Singleton.CustomMessagingManager);
            try
            {
                gnm.Disconnect();

                Assert.True(gnm.isDisconnecting);
                Assert.Contains("YPlay Boombox : erreur à la déconnexion ignorée (NullReferenceException", _game.Log);
            }
            finally
            {
                gnm.isDisconnecting = false;
                gnm.isHostingGame = hosting;
                gnm.localPlayerController = local;
            }
        }

        // Above 150 items set down in the ship their shadows go off; an item picked up gets its
        // own back; below 140 all come back.
        [Fact]
        public void shipshadows()
        {
            try
            {
                var player = New<PlayerControllerB>();
                var items = new List<GrabbableObject>();
                for (int i = 0; i < 151; i++)
                {
                    GrabbableObject g = New<GrabbableObject>();
                    g.gameObject.AddComponent<MeshRenderer>();
                    items.Add(g);
                    player.SetItemInElevator(true, true, g);
                }
                ShadowCastingMode Shadow(GrabbableObject g) => g.GetComponent<MeshRenderer>().shadowCastingMode;
                Assert.All(items, g => Assert.Equal(ShadowCastingMode.Off, Shadow(g)));

                items[0].isHeld = true;
                items[0].GrabItem();
                Assert.Equal(ShadowCastingMode.On, Shadow(items[0]));
                Assert.Equal(ShadowCastingMode.Off, Shadow(items[1]));

                for (int i = 1; i <= 11; i++) Object.DestroyImmediate(items[i].gameObject);
                player.SetItemInElevator(true, true, items[12]);
                Assert.All(items.Skip(12), g => Assert.Equal(ShadowCastingMode.On, Shadow(g)));
            }
            finally
            {
                DestroyCreated();
            }
        }

        // The terminal's first opening: no caret error at the next canvas rebuild.
        [Fact]
        public void caretlayout()
        {
            try
            {
                var terminal = New<Terminal>();
                var field = New<TMP_InputField>();
                field.textComponent = field.gameObject.AddComponent<TextMeshProUGUI>();
                terminal.screenText = field;
                EngineHost.Frame();

                List<string> errors = GameFixture.Messages(LogType.Error, () =>
                {
                    terminal.BeginUsingTerminal();
                    EngineHost.Frame();
                });

                Assert.DoesNotContain(errors, e => e.StartsWith("Trying to add Caret"));
            }
            finally
            {
                DestroyCreated();
            }
        }
    }
}
