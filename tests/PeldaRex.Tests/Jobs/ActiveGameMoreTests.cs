using DunGen;
using DunGen.Generation;
using DunGen.Graph;
using FairerFireExits.Patches;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Object = UnityEngine.Object;

namespace PeldaRex.Tests.Jobs
{
    // Game jobs that log "actif" (fourth wave): gift box and stun sounds, the new-scrap window,
    // Doublewing birds, client transforms, fire exits, a joining player's load message, neons,
    // Baboon Hawk groups, outside spawns, tile names and network spawns.
    [Collection("game")]
    public class ActiveGameMoreTests : CreatingTest
    {
        private readonly GameFixture _game;
        public ActiveGameMoreTests(GameFixture game) { _game = game; }

        private T Asset<T>() where T : ScriptableObject
        {
            var asset = ScriptableObject.CreateInstance<T>();
            _created.Add(asset);
            return asset;
        }

        // A mod gift box without an open sound plays the game's gift box sound when opened.
        [Fact]
        public void cadeauson()
        {
            StartOfRound previous = StartOfRound.Instance;
            try
            {
                var round = New<StartOfRound>();
                AudioClip vanilla = AudioClip.Create("GiftBoxOpen", 44100, 1, 44100, false);
                var gamePrefab = New<GiftBoxItem>("GiftBox");
                gamePrefab.openGiftAudio = vanilla;
                EngineHost.MakePrefab(gamePrefab);
                var item = Asset<Item>();
                item.spawnPrefab = gamePrefab.gameObject;
                round.allItemsList = Asset<AllItemsList>();
                round.allItemsList.itemsList.Add(item);
                var modBox = New<GiftBoxItem>("Booster de cartes");
                modBox.gameObject.AddComponent<AudioSource>();
                Assert.Empty(GameFixture.Messages(LogType.Warning, modBox.OpenGiftBoxNoPresentClientRpc));
                Assert.Same(vanilla, modBox.openGiftAudio);
                Assert.True(modBox.GetComponent<AudioSource>().isPlaying);
            }
            finally
            {
                StartOfRound.Instance = previous;
                DestroyCreated();
            }
        }

        // The new-scrap window copies a cat whose prefab has a navigation agent: the copy, far
        // from any navmesh, starts with it off (no error), and the prefab keeps it on.
        [Fact]
        public void copieagent()
        {
            HUDManager previous = HUDManager.Instance;
            try
            {
                var hud = New<HUDManager>();
                var prefab = New<GrabbableObject>("Chat");
                NavMeshAgent agent = prefab.gameObject.AddComponent<NavMeshAgent>();
                EngineHost.MakePrefab(prefab);
                var cat = New<GrabbableObject>("Chat ramassé");
                cat.itemProperties = Asset<Item>();
                cat.itemProperties.itemName = "Chat";
                cat.itemProperties.spawnPrefab = prefab.gameObject;
                hud.itemsToBeDisplayed.Add(cat);
                Assert.Empty(GameFixture.Messages(LogType.Warning, hud.DisplayNewScrapFound));
                _created.Add(hud.displayedScrapCopy);
                Assert.False(hud.displayedScrapCopy.GetComponent<NavMeshAgent>().enabled);
                Assert.True(agent.enabled);
            }
            finally
            {
                HUDManager.Instance = previous;
                DestroyCreated();
            }
        }

        // Host: a Doublewing already despawned (ship left) hears a noise: no RPC error; a spawned
        // one still alerts its herd.
        [Fact]
        public void oiseaubruit()
        {
            try
            {
                Assert.True(NetworkManager.Singleton.StartHost());
                var gone = New<NetworkObject>("Doublewing parti").gameObject.AddComponent<DoublewingAI>();
                gone.NetworkObject.Spawn();
                gone.NetworkObject.Despawn(false);
                var here = New<NetworkObject>("Doublewing").gameObject.AddComponent<DoublewingAI>();
                here.NetworkObject.Spawn();
                Assert.Empty(GameFixture.Messages(LogType.Error, () => gone.DetectNoise(Vector3.zero, 1f)));
                Assert.False(gone.alertedByNoise);
                here.DetectNoise(Vector3.zero, 1f);
                Assert.True(here.alertedByNoise);
            }
            finally
            {
                GameFixture.EndSession();
                DestroyCreated();
            }
        }

        // A client drops a cat whose transform the server decides: nothing is sent and no error;
        // the host still commits it.
        [Fact]
        public void envoiposition()
        {
            try
            {
                Assert.True(NetworkManager.Singleton.StartHost());
                NetworkManager client = NetcodeHost.ConnectClient();
                var cat = New<NetworkObject>("Chat lâché").gameObject.AddComponent<NetworkTransform>();
                cat.NetworkObject.Spawn();
                cat.transform.position = new Vector3(4f, 1f, 9f);
                NetcodeHost.RunAs(client, () => Assert.Empty(GameFixture.Messages(LogType.Error, () => cat.TryCommitTransformToServer(cat.transform, 2.0))));
                Assert.Equal(Vector3.zero, cat.CommittedPosition);
                cat.TryCommitTransformToServer(cat.transform, 3.0);
                Assert.Equal(new Vector3(4f, 1f, 9f), cat.CommittedPosition);
            }
            finally
            {
                GameFixture.EndSession();
                DestroyCreated();
            }
        }

        // A mod enemy without a stun sound is stunned and a mod item without a pocket sound is
        // pocketed: no null-clip warning.
        [Fact]
        public void stunpochevide()
        {
            try
            {
                var enemy = New<EnemyAI>("Monstre de mod");
                enemy.creatureVoice = enemy.gameObject.AddComponent<AudioSource>();
                enemy.enemyType = Asset<EnemyType>();
                enemy.enemyType.enemyName = "Monstre de mod";
                var item = New<GrabbableObject>("Objet de mod");
                item.gameObject.AddComponent<AudioSource>();
                item.itemProperties = Asset<Item>();
                Assert.Empty(GameFixture.Messages(LogType.Warning, () =>
                {
                    enemy.SetEnemyStunned(true, 2f);
                    item.PocketItem();
                }));
                Assert.Equal(2f, enemy.stunNormalizedTimer);
                Assert.True(item.isPocketed);
                Assert.Contains("son d'étourdissement vide pas demandé pour « Monstre de mod »", _game.Log);
            }
            finally
            {
                DestroyCreated();
            }
        }

        // An interior whose fire-exit doorways all got connected: a fire-exit door is put back on
        // the free doorway of the same socket, before FairerFireExits picks its exit.
        [Fact]
        public void sortiemanquante()
        {
            try
            {
                var socket = Asset<DoorwaySocket>();
                var room = New<Tile>("SalleAvecSortie");
                var doorway = new GameObject("Ouverture").AddComponent<Doorway>();
                doorway.transform.SetParent(room.transform);
                doorway.Socket = socket;
                var door = new GameObject("PorteDeSecours");
                door.transform.SetParent(doorway.transform);
                door.AddComponent<GlobalProp>().PropGroupID = 1231;
                door.SetActive(false);
                doorway.BlockerSceneObjects.Add(door);
                EngineHost.MakePrefab(room);
                var set = Asset<TileSet>();
                set.TileWeights.Weights.Add(new GameObjectChance(room.gameObject));
                var archetype = Asset<DungeonArchetype>();
                archetype.TileSets.Add(set);
                var flow = Asset<DungeonFlow>();
                flow.Lines.Add(new GraphLine { DungeonArchetypes = { archetype } });
                flow.GlobalProps.Add(new DungeonFlow.GlobalPropSettings(1231, new IntRange(1, 1)));

                var dungeon = New<Dungeon>("Donjon");
                var tile = new GameObject("Couloir").AddComponent<Tile>();
                tile.transform.SetParent(dungeon.transform);
                tile.Placement.NormalizedPathDepth = 0.8f;
                var free = new GameObject("OuvertureLibre").AddComponent<Doorway>();
                free.transform.SetParent(tile.transform);
                free.Socket = socket;
                tile.UnusedDoorways.Add(free);
                var wall = new GameObject("Mur");
                wall.transform.SetParent(free.transform);
                free.BlockerSceneObjects.Add(wall);

                new DungeonGenerator { DungeonFlow = flow, CurrentDungeon = dungeon }.ProcessGlobalProps();
                GlobalProp exit = Assert.Single(DungeonGeneratorHelper.allFireProps);
                Assert.True(exit.gameObject.activeInHierarchy);
                Assert.Same(free.transform, exit.transform.parent);
                Assert.False(wall.activeSelf);
            }
            finally
            {
                DungeonGeneratorHelper.allFireProps.Clear();
                DungeonGeneratorHelper.allExitPlacements.Clear();
                DestroyCreated();
            }
        }

        // A joining client's "loaded" message, sent before StartOfRound is spawned on its side,
        // reaches the host once it is; the host's own goes through at once.
        [Fact]
        public void playerloaded()
        {
            StartOfRound previous = StartOfRound.Instance;
            try
            {
                Assert.True(NetworkManager.Singleton.StartHost());
                var round = New<NetworkObject>("StartOfRound").gameObject.AddComponent<StartOfRound>();
                NetworkManager client = NetcodeHost.ConnectClient();
                NetcodeHost.RunAs(client, () => round.PlayerLoadedServerRpc(client.LocalClientId));
                round.NetworkObject.Spawn();
                round.PlayerLoadedServerRpc(NetworkManager.Singleton.LocalClientId);
                Assert.Contains(NetworkManager.Singleton.LocalClientId, round.fullyLoadedPlayers);
                EngineHost.RunFor(6f);
                Assert.Contains(client.LocalClientId, round.fullyLoadedPlayers);
            }
            finally
            {
                StartOfRound.Instance = previous;
                GameFixture.EndSession();
                DestroyCreated();
            }
        }

        // Sub Systems neons without sounds get the game's neon sounds when a floor is generated.
        [Fact]
        public void neonsound()
        {
            try
            {
                var game = New<PlayAudioAnimationEvent>("LampeNeon");
                game.audioClip = AudioClip.Create("NeonLightOn", 4410, 1, 44100, false);
                game.audioClip2 = AudioClip.Create("NeonLightOff", 4410, 1, 44100, false);
                var neon = New<PlayAudioAnimationEvent>("NeonLights (2)");
                GameFixture.GenerateFloor();
                Assert.Same(game.audioClip, neon.audioClip);
                Assert.Same(game.audioClip2, neon.audioClip2);
            }
            finally
            {
                DestroyCreated();
            }
        }

        // A mod removes a Baboon Hawk leader's body: the group gets a new leader, and the
        // follower's AI step runs.
        [Fact]
        public void baboongroup()
        {
            try
            {
                var leader = New<BaboonBirdAI>("Chef");
                var follower = New<BaboonBirdAI>("Suiveur");
                var group = new BaboonHawkGroup { leader = leader, members = { leader, follower } };
                leader.scoutingGroup = group;
                follower.scoutingGroup = group;
                Object.DestroyImmediate(leader.gameObject);
                follower.DoAIInterval();
                Assert.Same(follower, group.leader);
                Assert.DoesNotContain(leader, group.members);
            }
            finally
            {
                DestroyCreated();
            }
        }

        // An outside enemy's spawn point 4 m off the navmesh is moved onto the nearest floor.
        [Fact]
        public void outspawn()
        {
            RoundManager previous = RoundManager.Instance;
            NavMeshHost.Area floor = NavMeshHost.AddArea(new Bounds(new Vector3(300f, 0f, 300f), new Vector3(20f, 0f, 20f)));
            try
            {
                var round = New<RoundManager>();
                var dog = Asset<EnemyType>();
                dog.enemyName = "Chien";
                Vector3 at = round.PositionWithDenialPointsChecked(new Vector3(300f, 0f, 314f), new GameObject[0], dog);
                Assert.Equal(new Vector3(300f, 0f, 310f), at);
            }
            finally
            {
                NavMeshHost.RemoveArea(floor);
                RoundManager.Instance = previous;
                DestroyCreated();
            }
        }

        // A tile created in the background by LethalPerformance gets the game's "X(Clone)" name.
        [Fact]
        public void tilename()
        {
            try
            {
                var room = New<Tile>("MineshaftStartTile");
                EngineHost.MakePrefab(room);
                Tile copy = new TileInstanceSource().SpawnTile(room, Vector3.zero, Quaternion.identity);
                _created.Add(copy.gameObject);
                Assert.Equal("MineshaftStartTile(Clone)", copy.name);
            }
            finally
            {
                DestroyCreated();
            }
        }

        // An enemy created by Netcode at its spawn point wakes there: its agent is on the navmesh.
        [Fact]
        public void spawnpos()
        {
            NavMeshHost.Area floor = NavMeshHost.AddArea(new Bounds(new Vector3(-200f, 0f, 40f), new Vector3(10f, 0f, 10f)));
            try
            {
                Assert.True(NetworkManager.Singleton.StartHost());
                var prefab = New<NetworkObject>("Chien");
                prefab.gameObject.AddComponent<NavMeshAgent>();
                EngineHost.MakePrefab(prefab);
                NetworkObject copy = NetworkManager.Singleton.SpawnManager.InstantiateNetworkPrefab(prefab.gameObject, 77u, new Vector3(-200f, 0f, 40f), Quaternion.identity);
                _created.Add(copy.gameObject);
                Assert.True(copy.GetComponent<NavMeshAgent>().isOnNavMesh);
                Assert.Equal(77u, copy.PrefabGlobalObjectIdHash);
            }
            finally
            {
                NavMeshHost.RemoveArea(floor);
                GameFixture.EndSession();
                DestroyCreated();
            }
        }
    }
}
