using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using GameNetcodeStuff;
using LobbyControl.Patches;
using NightmareFoxyLC.Configurations;
using Scopophobia;
using Scopophobia.Patches;
using ShyGuy.AI;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PeldaRex.Tests.Jobs
{
    // NightmareFoxy, Scopophobia (Shy Guy) and LobbyControl: each fix seen at work on what the game
    // or the mod does after the start.
    [Collection("game")]
    public class ScopophobiaTests
    {
        private readonly GameFixture _game;
        public ScopophobiaTests(GameFixture game) { _game = game; }

        // A round on a moon, with four player slots: the host, Alice (client id 3 since she
        // reconnected, in slot 1) and two empty slots.
        private static StartOfRound RoundWithReconnectedPlayer(out PlayerControllerB alice)
        {
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            round.inShipPhase = false;
            round.allPlayerScripts = Enumerable.Range(0, 4)
                .Select(i => new GameObject("Player" + i).AddComponent<PlayerControllerB>()).ToArray();
            for (int i = 0; i < 4; i++) round.allPlayerScripts[i].playerClientId = (ulong)i;
            round.allPlayerScripts[0].isPlayerControlled = true;
            alice = round.allPlayerScripts[1];
            alice.isPlayerControlled = true;
            alice.actualClientId = 3;
            alice.playerUsername = "Alice";
            return round;
        }

        private static void DestroyRound(StartOfRound round)
        {
            foreach (PlayerControllerB p in round.allPlayerScripts) Object.DestroyImmediate(p.gameObject);
            Object.DestroyImmediate(round.gameObject);
        }

        // A player joins: the host's 13 NightmareFoxy settings reach it and become its live config,
        // in memory only (its own file keeps its values).
        [Fact]
        public void foxy()
        {
            Config local = Config.Instance;
            var hostFile = new BepInEx.Configuration.ConfigFile(Path.Combine(Paths.CachePath, "foxy-host-" + System.Guid.NewGuid().ToString("N") + ".cfg"), false) { SaveOnConfigSet = false };
            var hostConfig = new Config(hostFile);
            hostConfig.MAX_SPEED.Value = 12.5f;
            hostConfig.FOXY_DAMAGES.Value = 40;
            var player = new GameObject("Player").AddComponent<PlayerControllerB>();
            var gameNetwork = GameNetworkManager.Instance;
            PlayerControllerB localPlayer = gameNetwork.localPlayerController;
            NetworkManager.Singleton.StartHost();
            try
            {
                NetworkManager client = NetcodeHost.ConnectClient();
                using (NetcodeHost.ActAs(client)) player.ConnectClientToPlayerObject();
                // The host's side (one process: the host's live config), then the mod's handler of
                // the player's sync request.
                Config.Instance = hostConfig;
                Config.OnRequestSync(client.LocalClientId, default);

                Assert.True(Config.Synced);
                Assert.NotSame(hostConfig, Config.Instance);
                Assert.Equal(12.5f, Config.Instance.MAX_SPEED.Value);
                Assert.Equal(40, Config.Instance.FOXY_DAMAGES.Value);
                Assert.Equal(8f, local.MAX_SPEED.Value);
                Assert.DoesNotContain("12.5", File.ReadAllText(local.MAX_SPEED.ConfigFile.ConfigFilePath));
                Assert.Contains("différences avec la config locale : MAX_SPEED", _game.Log);
            }
            finally
            {
                Config.Instance = local;
                Config.Synced = false;
                gameNetwork.localPlayerController = localPlayer;
                Object.DestroyImmediate(player.gameObject);
                GameFixture.EndSession();
            }
        }

        // Alice reconnected (client id 3, slot 1): the painting's target is her, not slot 3; a
        // raging Shy Guy that stands still is reported; once she is dead he calms down.
        [Fact]
        public void shyguy()
        {
            StartOfRound round = RoundWithReconnectedPlayer(out PlayerControllerB alice);
            var go = new GameObject("ShyGuy");
            go.AddComponent<NetworkObject>();
            ShyGuyAI shyGuy = go.AddComponent<ShyGuyAI>();
            try
            {
                shyGuy.AddTargetToList((int)alice.actualClientId, false, "Painting");
                Assert.Equal(new[] { alice }, shyGuy.SCP096Targets);
                Assert.Equal(2, shyGuy.currentBehaviourStateIndex);

                // At most one report per 20 s (counted from the game's start), after 8 s still.
                EngineHost.RunFor(21f);
                Assert.Matches("Shy Guy immobile en rage depuis \\d+ s : cible Alice", _game.Log);

                alice.isPlayerDead = true;
                shyGuy.DoAIInterval();
                Assert.Empty(shyGuy.SCP096Targets);
                Assert.Equal(0, shyGuy.currentBehaviourStateIndex);
            }
            finally
            {
                Object.DestroyImmediate(go);
                DestroyRound(round);
            }
        }

        // The painting (the mod's network prefab), on the host with one client: one Shy Guy
        // appears, spawned by the host alone, raging at Alice.
        [Fact]
        public void shyguy_painting()
        {
            StartOfRound round = RoundWithReconnectedPlayer(out PlayerControllerB alice);
            var prefab = new GameObject("ShyGuyPainting");
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<ShyGuyPaintingProp>();
            EngineHost.MakePrefab(prefab);
            NetworkManager.Singleton.AddNetworkPrefab(prefab);
            GameObject go = null;
            NetworkManager.Singleton.StartHost();
            try
            {
                NetcodeHost.ConnectClient();
                go = Object.Instantiate(prefab);
                go.GetComponent<NetworkObject>().Spawn();
                go.GetComponent<ShyGuyPaintingProp>().SpawnEnemyClientRpc((int)alice.actualClientId);

                ShyGuyAI[] shyGuys = Object.FindObjectsOfType<ShyGuyAI>();
                Assert.Single(shyGuys);
                Assert.True(shyGuys[0].NetworkObject.IsSpawned);
                Assert.Equal(new[] { alice }, shyGuys[0].SCP096Targets);
            }
            finally
            {
                foreach (ShyGuyAI s in Object.FindObjectsOfType<ShyGuyAI>()) Object.DestroyImmediate(s.gameObject);
                if (go != null) Object.DestroyImmediate(go);
                DestroyRound(round);
                GameFixture.EndSession();
                NetworkManager.Singleton.NetworkConfig.Prefabs.Remove(prefab);
                Object.DestroyImmediate(prefab);
            }
        }

        // On a French PC the spawn curve's "0.5, 1.0" is read, and the player's culture is back
        // afterwards.
        [Fact]
        public void shyguycurve()
        {
            CultureInfo before = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                AnimationCurve curve = ScopophobiaPlugin.ParseProbabilityCurve("0.5, 1.0");
                Assert.Equal("fr-FR", CultureInfo.CurrentCulture.Name);
                Assert.NotNull(curve);
                Assert.Equal(new[] { 0.5f, 1f }, curve.keys.Select(k => k.value));
            }
            finally
            {
                CultureInfo.CurrentCulture = before;
            }
        }

        // Gordion (no enemies): the Shy Guy setup is skipped without "EnemyData is null"; Titan
        // (enemies) is set up as before.
        [Fact]
        public void shyguymoons()
        {
            var gordion = ScriptableObject.CreateInstance<SelectableLevel>();
            gordion.PlanetName = "71 Gordion";
            gordion.spawnEnemiesAndScrap = false;
            var titan = ScriptableObject.CreateInstance<SelectableLevel>();
            titan.PlanetName = "8 Titan";
            titan.Enemies.Add(new SpawnableEnemyWithRarity());
            try
            {
                const string error = ":Scopophobia] EnemyData is null";
                int errors = Regex.Matches(_game.Log, Regex.Escape(error)).Count;
                RoundManagerPatch.SetupShyGuyForLevel(gordion);
                RoundManagerPatch.SetupShyGuyForLevel(titan);
                string log = _game.Log;
                Assert.Equal(errors, Regex.Matches(log, Regex.Escape(error)).Count);
                Assert.Contains("Scopophobia : lune « 71 Gordion » sans monstres", log);
                Assert.Contains("Shy Guy spawn data applied for 8 Titan", log);
            }
            finally
            {
                Object.DestroyImmediate(gordion);
                Object.DestroyImmediate(titan);
            }
        }

        // The host tells a joining player to reset its values: the player's reset runs (before:
        // the message went to the radar's handler).
        [Fact]
        public void lobbyreset()
        {
            PlayerControllerB previous = GameNetworkManager.Instance.localPlayerController;
            var player = new GameObject("Player1").AddComponent<PlayerControllerB>();
            NetworkManager.Singleton.StartHost();
            try
            {
                NetworkManager client = NetcodeHost.ConnectClient();
                // The slot's last occupant died: the player object kept it.
                player.isPlayerDead = true;
                using (NetcodeHost.ActAs(client)) player.ConnectClientToPlayerObject();
                JoinPatches.SendResetPlayerValues(client.LocalClientId);
                Assert.False(player.isPlayerDead);
            }
            finally
            {
                GameFixture.EndSession();
                GameNetworkManager.Instance.localPlayerController = previous;
                Object.DestroyImmediate(player.gameObject);
            }
        }
    }
}
