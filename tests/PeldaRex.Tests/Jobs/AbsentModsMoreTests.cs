/*
 * Runs one xUnit fact per mod job: each fact builds the smallest scene the job needs, calls the
 * mod method, checks the resulting state, and undoes everything in a finally block. Objects made
 * with New<T> or added to _created are destroyed by DestroyCreated. Static mod state, such as
 * DungeonGeneratorHelper's lists or YPlay's dictionary, is saved and put back by hand. The "game"
 * collection makes these facts share one GameFixture and run one after another, which matters
 * because they touch shared singletons such as NetworkManager.Singleton.
 */
using System.Collections.Generic;
using System.Linq;
using DunGen;
using FairerFireExits.Patches;
using SCP1507.SCP1507;
using Unity.Netcode;
using UnityEngine;
using VoxxWeatherPlugin.Behaviours;
using Xunit;
using YPlay;
using Object = UnityEngine.Object;

namespace PeldaRex.Tests
{
    // Jobs on LethalElements' snow, YPlay Boombox, SCP-1507, Fairer Fire Exits, ShipWindows and
    // Celestial Tint.
    [Collection("game")]
    public class AbsentModsMoreTests : CreatingTest
    {
        private readonly GameFixture _game;
        public AbsentModsMoreTests(GameFixture game) { _game = game; }

        // A second snow the same day finds the terrain again (before: "No ground objects to render
        // snow on!").
        [Fact]
        public void snowterrain()
        {
            // The terrain gets its own TerrainData (200 by 30 by 200) and a TerrainCollider
            // sharing that data, so the snow setup can find it as ground.
            Terrain terrain = New<Terrain>("VowTerrain");
            terrain.terrainData = new TerrainData { size = new Vector3(200f, 30f, 200f) };
            terrain.gameObject.AddComponent<TerrainCollider>().terrainData = terrain.terrainData;
            LevelManipulator snow = New<LevelManipulator>();
            try
            {
                // This setup and reset play the earlier snow of the day; the second setup, inside
                // Messages below, is the one under test.
                snow.SetupLevelForSnow();
                snow.ResetSnowVariables();

                // Messages runs the setup and returns the errors logged while it ran; there must
                // be none, and the terrain must be the single ground object found.
                Assert.Empty(GameFixture.Messages(LogType.Error, snow.SetupLevelForSnow));
                Assert.Single(snow.groundObjects);
            }
            finally
            {
                // Reset again so this test's snow variables do not carry over into other facts.
                snow.ResetSnowVariables();
                DestroyCreated();
            }
        }

        // A destroyed boombox leaves YPlay's list.
        [Fact]
        public void yplaydestroyed()
        {
            BoomboxController boombox = New<BoomboxController>("Boombox");
            // The ID is taken up front so the finally block can still remove the entry whatever
            // the assertions did.
            int id = boombox.gameObject.GetInstanceID();
            try
            {
                // Creating the component must have registered it under its GameObject's instance
                // ID.
                Assert.Same(boombox, BoomboxController.BoomboxControllers[id]);
                Object.DestroyImmediate(boombox.gameObject);
                Assert.False(BoomboxController.BoomboxControllers.ContainsKey(id));
            }
            finally
            {
                // Clears the static dictionary in case the destroy did not remove the entry and
                // the assertion failed.
                BoomboxController.BoomboxControllers.Remove(id);
                DestroyCreated();
            }
        }

        // The dance of a flamingo the alpha calls in reaches it once it is spawned.
        [Fact]
        public void scp1507anim()
        {
            // The prefab carries a NetworkObject so it can be spawned over the network, and an
            // Animator for the dance bool.
            var prefab = new GameObject("Scp1507");
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<Scp1507>();
            prefab.AddComponent<Animator>();
            EngineHost.MakePrefab(prefab);
            // Added to _created by hand because it was not made through New<T>.
            _created.Add(prefab);
            Scp1507 alpha = New<Scp1507>("Scp1507Alpha");
            alpha.flamingoPrefab = prefab;
            Scp1507 flamingo = null;
            // The host must be running before SummonFlamingo so the flamingo can be spawned;
            // EndSession in finally closes this session.
            NetworkManager.Singleton.StartHost();
            try
            {
                flamingo = alpha.SummonFlamingo("danceLeft");
                // One frame lets the spawn complete, and the danceLeft bool must be set on the
                // animator after it.
                EngineHost.Frame();
                Assert.True(flamingo.creatureAnimator.GetBool("danceLeft"));
            }
            finally
            {
                // flamingo is still null if SummonFlamingo threw, hence the check.
                if (flamingo != null) Object.DestroyImmediate(flamingo.gameObject);
                GameFixture.EndSession();
                DestroyCreated();
            }
        }

        // Archives: every fire-exit slot is in the entrance room; the one farthest from the main
        // entrance is placed.
        [Fact]
        public void firetie()
        {
            // The real lists are kept so finally can restore them after the test swaps in its own.
            List<GlobalProp> props = DungeonGeneratorHelper.allFireProps;
            List<float> placements = DungeonGeneratorHelper.allExitPlacements;
            Tile room = New<Tile>("ArchivesEntranceRoom");
            var slots = new List<GlobalProp>();
            // Two slots at x = 20 and x = 6, with the main entrance left at the origin, so slot 0
            // (x = 20) is the farthest.
            foreach (float x in new[] { 20f, 6f })
            {
                var slot = new GameObject("FireExitSlot" + x);
                slot.transform.SetParent(room.transform, false);
                slot.transform.position = new Vector3(x, 0f, 0f);
                // Slots start inactive; the chosen one is activated, which the asserts read
                // through activeSelf.
                slot.SetActive(false);
                slots.Add(slot.AddComponent<GlobalProp>());
            }
            // The main entrance is a SpawnSyncedObject named MainEntrance whose spawn prefab
            // carries an EntranceTeleport.
            var door = new GameObject("EntranceTeleportB");
            door.AddComponent<EntranceTeleport>();
            _created.Add(EngineHost.MakePrefab(door));
            New<SpawnSyncedObject>("MainEntrance").spawnPrefab = door;
            DungeonGeneratorHelper.allFireProps = slots;
            // Starting from an empty list, exactly one placement, 0, must be recorded.
            DungeonGeneratorHelper.allExitPlacements = new List<float>();
            try
            {
                DungeonGeneratorHelper.PlaceFireOptimally();

                Assert.True(slots[0].gameObject.activeSelf);
                Assert.False(slots[1].gameObject.activeSelf);
                Assert.Equal(new[] { 0f }, DungeonGeneratorHelper.allExitPlacements);
            }
            finally
            {
                DungeonGeneratorHelper.allFireProps = props;
                DungeonGeneratorHelper.allExitPlacements = placements;
                DestroyCreated();
            }
        }

        // This player's ShipWindows file leaves the floor window locked: it is not for sale.
        [Fact]
        public void floorwindow()
        {
            // Assert.Equal on sequences checks order too: only the left and right windows, in that
            // order, with no floor window.
            Assert.Equal(new[] { "Left Window", "Right Window" },
                ShipWindows.ShipWindows.windowRegistry.ForSale().Select(w => w.windowName));
        }

        // A Celestial Tint planet placed in orbit: its sun casts no shadows.
        [Fact]
        public void ctshadows()
        {
            // Builds Environment/SpaceProps/Planets; only the root goes in _created, and
            // destroying it takes the children with it.
            var environment = new GameObject("Environment");
            _created.Add(environment);
            var spaceProps = new GameObject("SpaceProps");
            spaceProps.transform.SetParent(environment.transform, false);
            var planets = new GameObject("Planets");
            planets.transform.SetParent(spaceProps.transform, false);
            try
            {
                Light sun = CelestialTintLoader.PlacePlanet(planets.transform, "Vow").GetComponentInChildren<Light>();
                // Advances the host by 1.1 seconds, so anything applied over time has run before
                // the shadow mode is read.
                EngineHost.RunFor(1.1f);
                Assert.Equal(LightShadows.None, sun.shadows);
            }
            finally
            {
                DestroyCreated();
            }
        }
    }
}
