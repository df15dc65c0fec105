using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PeldaRex.Tests.Jobs
{
    // Network and round jobs (third wave): each fix seen at work on what the game does after the
    // start.
    [Collection("game")]
    public class NetworkMoreTests : CreatingTest
    {
        private readonly GameFixture _game;
        public NetworkMoreTests(GameFixture game) { _game = game; }

        // The transport's send queue is raised to 1,024 packets before it starts; a larger one is
        // kept.
        [Fact]
        public void filereseau()
        {
            var go = new GameObject("Transport");
            try
            {
                var small = go.AddComponent<UnityTransport>();
                var large = go.AddComponent<UnityTransport>();
                large.MaxPacketQueueSize = 4096;
                small.Initialize();
                large.Initialize();
                Assert.Equal(1024, small.MaxPacketQueueSize);
                Assert.Equal(4096, large.MaxPacketQueueSize);
                Assert.Contains("réserve d'envoi 128 → 1024 paquets", _game.Log);
            }
            finally
            {
                Object.DestroyImmediate(go);
            }
        }

        // A furniture prefab's door (trigger and animation) carries its own NetworkObject: removed
        // at the round's start (the generic nested-object cleanup keeps it, for its animation); a
        // nested one with another network behaviour is left.
        [Fact]
        public void nestedprops()
        {
            var furniture = new GameObject("PeldaRex.Tests.Armoire");
            furniture.AddComponent<NetworkObject>();
            var door = new GameObject("Porte");
            door.transform.SetParent(furniture.transform);
            door.AddComponent<NetworkObject>();
            door.AddComponent<InteractTrigger>();
            door.AddComponent<AnimatedObjectTrigger>();
            var radio = new GameObject("Radio");
            radio.transform.SetParent(furniture.transform);
            radio.AddComponent<NetworkObject>();
            radio.AddComponent<Turret>();
            EngineHost.MakePrefab(furniture);
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            NetworkConfig config = NetworkManager.Singleton.NetworkConfig;
            try
            {
                config.Prefabs.Add(new NetworkPrefab { Prefab = furniture });
                EngineHost.Frame();
                Assert.Null(door.GetComponent<NetworkObject>());
                Assert.NotNull(radio.GetComponent<NetworkObject>());
                Assert.Contains("PeldaRex.Tests.Armoire/Porte", _game.Log);
            }
            finally
            {
                config.Prefabs.Remove(furniture);
                config.ClearConfigHash();
                Object.DestroyImmediate(round.gameObject);
                Object.DestroyImmediate(furniture);
            }
        }

        // Host: the shelf's animation moves it between the scrap's placement and the item's Start:
        // the item is put back on the shelf before the game parents it.
        [Fact]
        public void shelfitems()
        {
            var item = ScriptableObject.CreateInstance<Item>();
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            _created.Add(item);
            _created.Add(level);
            try
            {
                item.itemSpawnsOnGround = true;
                item.minValue = 10;
                item.maxValue = 20;
                item.spawnPrefab = EngineHost.MakePrefab(New<GrabbableObject>("PeldaRex.Tests.Bocal").gameObject);
                item.spawnPrefab.GetComponent<GrabbableObject>().itemProperties = item;
                level.minScrap = 1;
                level.maxScrap = 2;
                level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = item, rarity = 50 });
                var shelf = new GameObject("Etagere").transform;
                _created.Add(shelf.gameObject);
                New<RandomScrapSpawn>().spawnWithParent = shelf;
                var round = New<RoundManager>();
                round.currentLevel = level;
                NetworkManager.Singleton.StartHost();
                round.SpawnScrapInLevel();
                shelf.position = new Vector3(0f, 0.3f, 0f);
                EngineHost.Frame();
                GrabbableObject[] spawned = Object.FindObjectsOfType<GrabbableObject>().Where(g => g.itemProperties == item).ToArray();
                _created.AddRange(spawned.Select(g => g.gameObject));
                Assert.NotEmpty(spawned);
                Assert.All(spawned, g => Assert.Equal(shelf.position, g.transform.position));
                Assert.All(spawned, g => Assert.Same(shelf, g.transform.parent));
            }
            finally
            {
                NetworkManager.Singleton.Shutdown();
                EngineHost.Frame();
                DestroyCreated();
            }
        }

        // A player refused by the host while joining with the game already loaded (no main menu)
        // goes back to the menu as after a disconnection; from the menu, the game's own routine
        // runs.
        [Fact]
        public void kickjoin()
        {
            GameNetworkManager gnm = GameNetworkManager.Instance;
            MenuManager menu = Object.FindObjectOfType<MenuManager>();
            try
            {
                NetworkManager.Singleton.StartHost();
                Join(menu);
                Assert.False(gnm.isDisconnecting);

                menu.gameObject.SetActive(false);
                Join(menu);
                Assert.False(gnm.localClientWaitingForApproval);
                Assert.True(gnm.isDisconnecting);
                Assert.Equal(1, gnm.disconnectReason);
                Assert.Contains("coupé par l'hôte pendant l'arrivée", _game.Log);
            }
            finally
            {
                menu.gameObject.SetActive(true);
                gnm.isDisconnecting = false;
                gnm.disconnectReason = 0;
                gnm.localClientWaitingForApproval = false;
                GameFixture.EndSession();
            }
        }

        // This player's game, of another version, joins the host's session: the host refuses it.
        private static void Join(MenuManager menu)
        {
            NetworkManager client = NetcodeHost.CreateClient();
            client.NetworkConfig.ProtocolVersion++;
            using (NetcodeHost.ActAs(client)) menu.StartAClient();
            Assert.False(client.IsConnectedClient);
        }

        // Host: a player who left before the game accepted him is taken off the count; one the
        // game accepted is taken off once, by the game.
        [Fact]
        public void stalecount()
        {
            GameNetworkManager gnm = GameNetworkManager.Instance;
            StartOfRound previous = StartOfRound.Instance;
            int players = gnm.connectedPlayers;
            try
            {
                StartOfRound round = New<StartOfRound>();
                gnm.connectedPlayers = 0;
                gnm.StartHost();
                NetworkManager early = NetcodeHost.ConnectClient();
                ulong earlyId = early.LocalClientId;
                Assert.Equal(2, gnm.connectedPlayers);
                early.Shutdown();
                EngineHost.Frame();
                Assert.Equal(1, gnm.connectedPlayers);
                Assert.Contains("joueur n° " + earlyId + " parti avant d'être accepté", _game.Log);

                NetworkManager accepted = NetcodeHost.ConnectClient();
                round.ClientPlayerList[accepted.LocalClientId] = 1;
                accepted.Shutdown();
                EngineHost.Frame();
                Assert.Equal(1, gnm.connectedPlayers);
            }
            finally
            {
                gnm.isHostingGame = false;
                gnm.Disconnect();
                gnm.isDisconnecting = false;
                GameFixture.EndSession();
                gnm.connectedPlayers = players;
                DestroyCreated();
                StartOfRound.Instance = previous;
            }
        }

        // A mod registers an object of the scene as a network prefab: the log names it and the
        // caller.
        [Fact]
        public void sceneprefabdiag()
        {
            var lamp = new GameObject("PeldaRex.Tests.LampeDeScene");
            lamp.AddComponent<NetworkObject>();
            NetworkConfig config = NetworkManager.Singleton.NetworkConfig;
            try
            {
                NetworkManager.Singleton.AddNetworkPrefab(lamp);
                Assert.Contains("« PeldaRex.Tests.LampeDeScene » est un objet de la scène", _game.Log);
                Assert.Contains("NetworkMoreTests.sceneprefabdiag", _game.Log);
            }
            finally
            {
                config.Prefabs.Remove(lamp);
                config.ClearConfigHash();
                Object.DestroyImmediate(lamp);
            }
        }

        // An interior prefab's lamp is in its room's LODGroup and its own: kept only in its own.
        [Fact]
        public void lodgroupdup()
        {
            var room = new GameObject("PeldaRex.Tests.Salle");
            var lamp = new GameObject("Lampe");
            lamp.transform.SetParent(room.transform);
            var bulb = new GameObject("Ampoule").AddComponent<MeshRenderer>();
            bulb.transform.SetParent(lamp.transform);
            EngineHost.MakePrefab(room);
            try
            {
                LODGroup outer = room.AddComponent<LODGroup>();
                LODGroup inner = lamp.AddComponent<LODGroup>();
                outer.SetLODs(new[] { new LOD(0.5f, new Renderer[] { bulb }) });
                inner.SetLODs(new[] { new LOD(0.5f, new Renderer[] { bulb }) });
                GameFixture.GenerateFloor();
                Assert.Empty(outer.GetLODs()[0].renderers);
                Assert.Equal(new Renderer[] { bulb }, inner.GetLODs()[0].renderers);
                Assert.Contains("PeldaRex.Tests.Salle/PeldaRex.Tests.Salle", _game.Log);
            }
            finally
            {
                Object.DestroyImmediate(room);
            }
        }
    }
}
