using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Xunit;

namespace PeldaRex.Tests.Jobs
{
    // Jobs on joining and the always-on diagnostics (coroutines, navigation, network state,
    // audio), storm, lights, grabbing, cameras and death sounds.
    [Collection("game")]
    public class JoinTests : CreatingTest
    {
        private readonly GameFixture _game;
        public JoinTests(GameFixture game) { _game = game; }

        private class Starter : MonoBehaviour
        {
            public IEnumerator Wait() { yield return null; }
        }

        // A coroutine started on an inactive object: its script type and object are logged.
        [Fact]
        public void inactivecoroutine()
        {
            try
            {
                var s = New<Starter>("TerminalCamInactif");
                s.gameObject.SetActive(false);
                s.StartCoroutine(s.Wait());
                Assert.Contains("coroutine lancée sur l'objet inactif « TerminalCamInactif » (" + typeof(Starter).FullName, _game.Log);
            }
            finally
            {
                DestroyCreated();
            }
        }

        // An agent off any navmesh asking for a path: the creature is named in the log.
        [Fact]
        public void navdetect()
        {
            try
            {
                var agent = New<NavMeshAgent>("CreatureSansSol");
                agent.SetDestination(new Vector3(5, 0, 5));
                Assert.Contains("« CreatureSansSol » appelle SetDestination sans sol de navigation", _game.Log);
            }
            finally
            {
                DestroyCreated();
            }
        }

        // A creature of a mod built with the old Netcode: its handler joins the current table
        // when its first instance initialises, and runs.
        [Fact]
        public void legacyrpc()
        {
            try
            {
                var critter = New<SmilingCritters.CritterAI>();
                critter.InitializeVariables();
                NetworkBehaviour.__rpc_func_table[critter.GetType()][SmilingCritters.CritterAI.SyncRpcId](critter, default, default);
                Assert.Equal(1, critter.synced);
            }
            finally
            {
                DestroyCreated();
            }
        }

        // Host: a connected client without a player yet stops the lever (ship stays in orbit);
        // once it has its controlled player, the landing starts.
        [Fact]
        public void joinlever()
        {
            try
            {
                var round = New<StartOfRound>();
                var player = New<GameNetcodeStuff.PlayerControllerB>();
                player.isPlayerControlled = true;
                round.allPlayerScripts = new[] { player, player };
                round.ClientPlayerList[0] = 0;
                NetworkManager.Singleton.NetworkConfig.ClearConfigHash();
                Assert.True(NetworkManager.Singleton.StartHost());
                ulong joining = NetcodeHost.ConnectClient().LocalClientId;
                round.StartGame();
                Assert.True(round.inShipPhase);
                Assert.Contains("Levier : un joueur est en train de rejoindre (client n° " + joining, _game.Log);
                round.ClientPlayerList[joining] = 1;
                round.StartGame();
                Assert.False(round.inShipPhase);
            }
            finally
            {
                GameFixture.EndSession();
                DestroyCreated();
            }
        }

        // A lobby join attempt: the network state and the game's join flags are logged at once.
        [Fact]
        public void reconnectdiag()
        {
            GameNetworkManager gnm = GameNetworkManager.Instance;
            int from = _game.Log.Length;
            try
            {
                gnm.JoinLobby();
                string after = _game.Log.Substring(from);
                Assert.Contains("(+0 s) : client=False connecté=False", after);
                Assert.Contains("localClientWaitingForApproval=True", after);
            }
            finally
            {
                gnm.localClientWaitingForApproval = false;
            }
        }

        // Host: a prefab registered during the session leaves the connection fingerprint as at
        // the first start (players joining are not refused with 'NetworkConfig mismatch').
        [Fact]
        public void stablejoin()
        {
            NetworkConfig config = NetworkManager.Singleton.NetworkConfig;
            var prefab = new NetworkPrefab { Prefab = new GameObject("ModeleTardif").AddComponent<NetworkObject>().gameObject };
            try
            {
                config.ClearConfigHash();
                Assert.True(NetworkManager.Singleton.StartHost());
                ulong before = config.GetConfig(false);
                int links = config.Prefabs.NetworkPrefabOverrideLinks.Count;
                config.Prefabs.Add(prefab);
                Assert.Equal(links + 1, config.Prefabs.NetworkPrefabOverrideLinks.Count);
                Assert.Equal(before, config.GetConfig(false));
            }
            finally
            {
                config.Prefabs.Remove(prefab);
                Object.DestroyImmediate(prefab.Prefab);
                config.ClearConfigHash();
                GameFixture.EndSession();
            }
        }

        // Storm begun before the outside nodes exist: no strike and no error while there are none,
        // then strikes on the nodes found later.
        [Fact]
        public void stormynodes()
        {
            try
            {
                var storm = New<StormyWeather>();
                storm.BeginDay();
                storm.LightningStrikeRandom();
                var node = new GameObject("NoeudDehors");
                _created.Add(node);
                node.tag = "OutsideAINode";
                node.transform.position = new Vector3(40, 0, 12);
                storm.LightningStrikeRandom();
                Assert.Equal(new Vector3(40, 0, 12), storm.lastStrikePosition);
            }
            finally
            {
                DestroyCreated();
            }
        }

        // A lamp destroyed during generation is skipped, the next one comes on; the next day the
        // ship leaves before the lights come on: the lamp stays off; the lamps of an unloaded moon
        // leave the list.
        [Fact]
        public void lightsleft()
        {
            RoundManager oldRm = RoundManager.Instance;
            StartOfRound oldRound = StartOfRound.Instance;
            Scene ship = SceneManager.GetActiveScene();
            Scene moon = default;
            try
            {
                var rm = New<RoundManager>();
                var round = New<StartOfRound>();
                round.inShipPhase = false;
                var gone = New<Animator>("LampeDetruite");
                var lamp = New<Animator>("Lampe");
                rm.allPoweredLightsAnimators.Add(gone);
                rm.allPoweredLightsAnimators.Add(lamp);
                Object.DestroyImmediate(gone.gameObject);
                rm.FinishGeneratingNewLevelClientRpc();
                EngineHost.Frames(3);
                Assert.True(lamp.GetBool("on"));

                lamp.SetBool("on", false);
                rm.FinishGeneratingNewLevelClientRpc();
                round.inShipPhase = true;
                EngineHost.Frames(3);
                Assert.False(lamp.GetBool("on"));

                moon = SceneManager.LoadScene("PeldaRexLune", LoadSceneMode.Additive);
                SceneManager.SetActiveScene(moon);
                rm.allPoweredLightsAnimators.Add(new GameObject("LampeLune").AddComponent<Animator>());
                SceneManager.SetActiveScene(ship);
                SceneManager.UnloadSceneAsync(moon);
                Assert.Same(lamp, Assert.Single(rm.allPoweredLightsAnimators));
            }
            finally
            {
                SceneManager.SetActiveScene(ship);
                if (moon.IsValid()) SceneManager.UnloadSceneAsync(moon);
                DestroyCreated();
                RoundManager.Instance = oldRm;
                StartOfRound.Instance = oldRound;
            }
        }
    }
}
