/*
 * Runs the game's own classes with PeldaRex's jobs loaded and checks the effects of the third-wave
 * jobs. The areas covered are owner-only animation messages, moon objects with missing prefabs,
 * enemies lost off the navmesh, reverb triggers, the outside navmesh update, spike traps, null
 * item variant lists and the parenting of ship items on a joining client. Each test creates its
 * objects through New or adds them to _created, which comes from CreatingTest, and DestroyCreated
 * in finally removes them even if an assertion throws. Tests that replace a singleton such as
 * RoundManager.Instance or StartOfRound.Instance save it first and restore it in finally. Tests
 * that start a host end the session there too.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Object = UnityEngine.Object;

namespace PeldaRex.Tests.Jobs
{
    // Jobs on the game itself (third wave): owner-only animation, spawn prefabs, lost enemies,
    // reverb zones, navmesh, spike traps, item variants, ship items, diagnostics, scrap sync.
    [Collection("game")]
    public class GameMoreTests : CreatingTest
    {
        private readonly GameFixture _game;

        public GameMoreTests(GameFixture game) { _game = game; }

        /// <summary>
        /// Registers the object for DestroyCreated, so a test only has to call New and never has to
        /// track cleanup itself.
        /// </summary>
        private GameObject New(string name)
        {
            var go = new GameObject(name);
            _created.Add(go);
            return go;
        }

        // LethalCCTV's console moves another player's animation: no owner-only message is sent for
        // them; the local player's own animation still goes through.
        [Fact]
        public void owneranim()
        {
            NetworkManager.Singleton.StartHost();
            // One frame runs after the host starts and before anything is spawned.
            EngineHost.Frame();
            try
            {
                var other = New("Joueur distant").AddComponent<NetworkObject>().gameObject.AddComponent<PlayerControllerB>();
                // Spawned with owner client 7 rather than the host, so the host is not this
                // player's owner.
                other.NetworkObject.SpawnInternal(false, 7, false);
                var mine = New("Joueur local").AddComponent<NetworkObject>().gameObject.AddComponent<PlayerControllerB>();
                mine.NetworkObject.Spawn();
                // For the player the host does not own, the call must log no error and must leave
                // the animation flag unset.
                Assert.Empty(GameFixture.Messages(LogType.Error, () => other.UpdateSpecialAnimationValue(true)));
                Assert.False(other.inSpecialInteractAnimation);
                // The host owns this player, so the flag is set and the unsent messages for the
                // other player appear as a counted line in the log.
                mine.UpdateSpecialAnimationValue(true);
                Assert.True(mine.inSpecialInteractAnimation);
                Assert.Contains("message(s) réservé(s) à son propriétaire non envoyé(s)", _game.Log);
            }
            finally
            {
                DestroyCreated();
                GameFixture.EndSession();
            }
        }

        // A moon whose scrap list and outside objects refer to things without a model: the
        // outside hazards are placed without error, the empty scrap entry is gone.
        [Fact]
        public void spawnprefab()
        {
            // Adding a RoundManager replaces the singleton, so the previous instance is restored
            // in finally.
            RoundManager previous = RoundManager.Instance;
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            var rock = ScriptableObject.CreateInstance<SpawnableOutsideObject>();
            _created.Add(level);
            _created.Add(rock);
            try
            {
                var round = New("RoundManager").AddComponent<RoundManager>();
                level.PlanetName = "spawnprefab";
                // A bare Item with no prefab: the empty scrap entry that is expected to be
                // removed.
                level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = ScriptableObject.CreateInstance<Item>() });
                _created.Add(level.spawnableScrap[0].spawnableItem);
                // Both keyframes are 2, so the curve gives 2 wherever it is sampled: two rocks are
                // requested even though the rock has no model.
                level.spawnableOutsideObjects = new[] { new SpawnableOutsideObjectWithRarity { spawnableObject = rock, randomAmount = new AnimationCurve(new Keyframe(0f, 2f), new Keyframe(1f, 2f)) } };
                round.currentLevel = level;
                round.SpawnOutsideHazards();
                // The entry is removed from the level's list itself, not only skipped.
                Assert.Empty(level.spawnableScrap);
                Assert.Contains("Lune « spawnprefab » : objet extérieur", _game.Log);
            }
            finally
            {
                RoundManager.Instance = previous;
                DestroyCreated();
            }
        }

        // An enemy stuck off the nav mesh for 8 AI intervals is put back on the nearest floor.
        [Fact]
        public void lostenemy()
        {
            NetworkManager.Singleton.StartHost();
            EngineHost.Frame();
            // The zero-height floor sits at y -500; the enemy at y -480 is 20 m above it and off
            // the mesh.
            NavMeshHost.Area floor = NavMeshHost.AddArea(new Bounds(new Vector3(0f, -500f, 0f), new Vector3(10f, 0f, 10f)));
            try
            {
                GameObject go = New("Monstre lostenemy");
                go.transform.position = new Vector3(0f, -480f, 0f);
                go.AddComponent<NetworkObject>();
                var enemy = go.AddComponent<EnemyAI>();
                enemy.agent = go.AddComponent<NavMeshAgent>();
                // Eight calls, one per AI interval, reach the threshold; the log line then gives
                // the name and position with one decimal.
                for (int i = 0; i < 8; i++) enemy.DoAIInterval();
                Assert.True(enemy.agent.isOnNavMesh);
                Assert.Contains("« Monstre lostenemy » à (0.0, -480.0, 0.0)", _game.Log);
            }
            finally
            {
                NavMeshHost.RemoveArea(floor);
                DestroyCreated();
                GameFixture.EndSession();
            }
        }

        // A reverb zone runs its stay handler only when a player enters it, not every frame.
        [Fact]
        public void reverbfast()
        {
            try
            {
                // The presets object and the trigger exist before the frame runs, so the trigger's
                // start code can find the presets.
                New("AudioReverbPresets").AddComponent<AudioReverbPresets>();
                var zone = New("Zone reverbfast").AddComponent<AudioReverbTrigger>();
                EngineHost.Frame();
                GameObject body = New("Joueur reverbfast");
                body.tag = "Player";
                var player = body.AddComponent<PlayerControllerB>();
                var collider = body.AddComponent<BoxCollider>();
                // A stay call by itself must not assign the trigger; only an enter does.
                zone.OnTriggerStay(collider);
                Assert.Null(player.currentAudioTrigger);
                // SendMessage calls OnTriggerEnter by name whatever its access, the way the engine
                // delivers it.
                zone.gameObject.SendMessage("OnTriggerEnter", collider);
                Assert.Same(zone, player.currentAudioTrigger);
            }
            finally { DestroyCreated(); }
        }

        // Landing: the outside nav mesh is updated in place after the outside objects are placed,
        // not rebuilt from scratch (new data).
        [Fact]
        public void outsidenavasync()
        {
            RoundManager previous = RoundManager.Instance;
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            _created.Add(level);
            try
            {
                var round = New("RoundManager").AddComponent<RoundManager>();
                round.currentLevel = level;
                var surface = New("Surface outsidenavasync").AddComponent<NavMeshSurface>();
                // The surface already holds data, so the test can check that the same NavMeshData
                // object is kept rather than replaced.
                var data = new NavMeshData();
                _created.Add(data);
                surface.navMeshData = data;
                round.SpawnOutsideHazards();
                // Same reference: the data was updated in place, not swapped for a newly built
                // mesh.
                Assert.Same(data, surface.navMeshData);
                Assert.Contains("Sol de navigation extérieur mis à jour en arrière-plan", _game.Log);
            }
            finally
            {
                RoundManager.Instance = previous;
                DestroyCreated();
            }
        }

        // A spike trap starting before the doors are linked finds the entrance near it.
        [Fact]
        public void spiketrapentrance()
        {
            try
            {
                var door = New("Entrée spiketrapentrance").AddComponent<EntranceTeleport>();
                // Both doors share id 77, so they pair up; only this one is marked as the entrance
                // to the building.
                door.entranceId = 77;
                door.isEntranceToBuilding = true;
                New("Sortie spiketrapentrance").AddComponent<EntranceTeleport>().entranceId = 77;
                var trap = New("Piège spiketrapentrance").AddComponent<SpikeRoofTrap>();
                // The frame runs the start code of the doors and the trap; the trap must then find
                // the entrance and the door must be linked to its exit.
                EngineHost.Frame();
                Assert.True(trap.nearEntrance);
                Assert.NotNull(door.exitScript);
            }
            finally { DestroyCreated(); }
        }

        // An item without variant lists (Y4NGZ crates) gets empty lists when the game starts.
        [Fact]
        public void nullitemvariants()
        {
            StartOfRound previous = StartOfRound.Instance;
            var item = ScriptableObject.CreateInstance<Item>();
            var all = ScriptableObject.CreateInstance<AllItemsList>();
            _created.Add(item);
            _created.Add(all);
            try
            {
                item.itemName = "Caisse nullitemvariants";
                // Both variant lists are null, as the comment above describes for some items.
                item.meshVariants = null;
                item.materialVariants = null;
                all.itemsList.Add(item);
                New("StartOfRound").AddComponent<StartOfRound>().allItemsList = all;
                // One frame lets StartOfRound start and walk allItemsList, replacing the null
                // lists with empty ones.
                EngineHost.Frame();
                Assert.Empty(item.meshVariants);
                Assert.Empty(item.materialVariants);
            }
            finally
            {
                StartOfRound.Instance = previous;
                DestroyCreated();
            }
        }

        // A joining client puts the host's ship items in the ship without any reparent error.
        [Fact]
        public void shipparent()
        {
            StartOfRound previous = StartOfRound.Instance;
            NetworkManager.Singleton.StartHost();
            EngineHost.Frame();
            try
            {
                var sor = New("StartOfRound shipparent").AddComponent<StartOfRound>();
                // The ship transform that items with isInShipRoom set are expected to be parented
                // to.
                sor.elevatorTransform = New("Vaisseau shipparent").transform;
                var item = New("Objet shipparent").AddComponent<NetworkObject>().gameObject.AddComponent<GrabbableObject>();
                item.isInShipRoom = true;
                item.NetworkObject.Spawn();
                // A second NetworkManager connected as a client; RunAs runs the RPC in its
                // context, and only exceptions are captured.
                NetworkManager client = NetcodeHost.ConnectClient();
                List<string> errors = null;
                NetcodeHost.RunAs(client, () => errors = GameFixture.Messages(LogType.Exception, sor.SyncShipUnlockablesClientRpc));
                Assert.Empty(errors);
                // The item ends up under the ship transform, and automatic parent sync is still on
                // afterwards.
                Assert.Same(sor.elevatorTransform, item.transform.parent);
                Assert.True(item.NetworkObject.AutoObjectParentSync);
            }
            finally
            {
                StartOfRound.Instance = previous;
                // The session ends before the objects are destroyed, so the client is disconnected
                // first.
                GameFixture.EndSession();
                DestroyCreated();
            }
        }
    }
}
