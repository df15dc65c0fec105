/*
 * Checks LethalCCTV and Y4NGZUpgrades behaviour after start-up: each fact builds bare GameObjects
 * by hand, calls one mod entry point, then checks the resulting state and a line searched for in
 * _game.Log. This class does not derive from CreatingTest, so every fact destroys its own objects
 * in finally. It also clears the static collections it touched there, such as Placed, Cameras,
 * ByTile, Entries and Candidates. Facts that start a network host shut it down and then run a
 * frame.
 */
using System.Collections.Generic;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using OpenBodyCams;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Y4NGZCompany.Bootstrap;
using Y4NGZCompany.Core.Compat;
using Y4NGZCompany.Facility.Cameras;
using Y4NGZCompany.Facility.Cameras.Placement;
using Y4NGZCompany.Facility.Interior;
using Y4NGZCompany.Facility.Interior.Placement;
using Y4NGZCompany.Facility.Stash;
using Y4NGZCompany.ShipSystems.Surveillance;
using Y4NGZUpgrades;
using Y4NGZUpgrades.Gui;
using Y4NGZUpgrades.Interactive;
using Object = UnityEngine.Object;

namespace PeldaRex.Tests.Jobs
{
    // LethalCCTV and Y4NGZUpgrades (second wave): each fix seen at work on what the mod does after
    // the start.
    [Collection("game")]
    public class CctvTests
    {
        /// <summary>
        /// The fixture is used for its Log text, which the asserts search for the mods' messages.
        /// </summary>
        private readonly GameFixture _game;
        public CctvTests(GameFixture game) { _game = game; }

        [Fact]
        public void cctvaudio()
        {
            var boot = new GameObject("SurveillanceBootstrap").AddComponent<SurveillanceBootstrap>();
            // Harmony's AccessTools reaches the private static flag so it can be reset to false
            // before and after, and each run starts with no load recorded.
            var started = AccessTools.Field(typeof(MonitorFocus), "_providedFocusAudioLoadStarted");
            try
            {
                // The terminal is inactive when the player first takes the console view.
                started.SetValue(null, false);
                // The clip is cleared too, so the NotNull check below can only pass through this
                // run's load.
                MonitorFocus.ProvidedFocusAudio = null;
                boot.gameObject.SetActive(false);
                // The first camera focus.
                MonitorFocus.EnsureProvidedFocusAudioLoading();
                // Two frames give the load time to finish before the clip and the log line are
                // checked.
                EngineHost.Frames(2);
                Assert.NotNull(MonitorFocus.ProvidedFocusAudio);
                Assert.Contains("sons de mise au point du terminal chargés par PeldaRex", _game.Log);
            }
            finally
            {
                // The loaded clip and the flag are cleared so later facts start without them.
                Object.DestroyImmediate(MonitorFocus.ProvidedFocusAudio);
                started.SetValue(null, false);
                SurveillanceBootstrap.Instance = null;
                Object.DestroyImmediate(boot.gameObject);
            }
        }

        [Fact]
        public void cctvbodycams()
        {
            // main is set as MainBodyCam; other is any second body cam.
            var main = new GameObject("MainBodyCam").AddComponent<BodyCamComponent>();
            var other = new GameObject("BodyCam").AddComponent<BodyCamComponent>();
            try
            {
                BodyCamComponent.MainBodyCam = main;
                OpenBodyCamsCompat.ShipMonitorSuppressed = false;
                // LethalCCTV's compatibility tick, with OpenBodyCams loaded.
                OpenBodyCamsCompat.Tick();
                // The mod is asked to switch the other camera off; main must stay enabled and
                // shown on the ship monitor, and the monitor must not be suppressed.
                OpenBodyCamsCompat.SetBodyCamCameraEnabled(other, false);
                Assert.False(OpenBodyCamsCompat.ShipMonitorSuppressed);
                Assert.True(main.enabled);
                Assert.True(main.ShowsOnShipMonitor());
                // Any other body cam is still set by LethalCCTV.
                Assert.False(other.enabled);
            }
            finally
            {
                // Every Harmony patch under HarmonyId is removed so none outlives this test.
                new Harmony(OpenBodyCamsCompat.HarmonyId).UnpatchAll(OpenBodyCamsCompat.HarmonyId);
                OpenBodyCamsCompat.ShipMonitorSuppressed = false;
                BodyCamComponent.MainBodyCam = null;
                Object.DestroyImmediate(main.gameObject);
                Object.DestroyImmediate(other.gameObject);
            }
        }

        [Fact]
        public void cctvsol()
        {
            // A Backdoors room: its door stands over nothing, a walkway node lies inside.
            var tile = new GameObject("BackdoorsRoom").AddComponent<Tile>();
            // Bounds centred at (0, 2, 0) with size 20 by 6 by 20 span x -10 to 10 and y -1 to 5,
            // so the door at x = 10 sits on the room's edge.
            tile.Bounds = new Bounds(new Vector3(0f, 2f, 0f), new Vector3(20f, 6f, 20f));
            var door = new GameObject("Door");
            door.AddComponent<Doorway>();
            door.transform.SetParent(tile.transform, false);
            door.transform.position = new Vector3(10f, 1f, 0f);
            // The node is tagged AINode and, at (2, 0.2, 3), lies inside the room's bounds.
            var node = new GameObject("AINode") { tag = "AINode" };
            node.transform.SetParent(tile.transform, false);
            node.transform.position = new Vector3(2f, 0.2f, 3f);
            try
            {
                // The tile's floor must be that node's position alone, and the log must report the
                // room with no floor found from its doors and 1 point.
                CameraPlacementSafety.PrepareFloor(tile);
                Assert.Equal(new[] { new Vector3(2f, 0.2f, 3f) }, CameraPlacementSafety.ByTile[tile].Floor);
                Assert.Contains("pièce « BackdoorsRoom » sans sol trouvé depuis ses portes ; 1 point(s)", _game.Log);
            }
            finally
            {
                // ByTile is a static map keyed by tile, so the entry is removed before the tile is
                // destroyed.
                CameraPlacementSafety.ByTile.Remove(tile);
                Object.DestroyImmediate(tile.gameObject);
            }
        }

        [Fact]
        public void cctvgeante()
        {
            // A 200 m hall and a small room, two poses in each.
            var giant = Room("GiantHall", new Vector3(200f, 10f, 200f));
            // Room gives each tile a mesh whose bounds are the given size: GiantHall is 200 m
            // across, SmallRoom 10 m.
            var small = Room("SmallRoom", new Vector3(10f, 4f, 10f));
            // The giant hall's poses are 80 m apart, the small room's 1 m apart.
            var poses = new List<SupportPose>
            {
                new SupportPose { Tile = giant, Position = new Vector3(0f, 0f, 0f) },
                new SupportPose { Tile = giant, Position = new Vector3(80f, 0f, 0f) },
                new SupportPose { Tile = small, Position = new Vector3(1f, 0f, 0f) },
                new SupportPose { Tile = small, Position = new Vector3(2f, 0f, 0f) },
            };
            try
            {
                // Four poses must give three supports; the camera pipeline must then yield three
                // cameras, and only GiantHall may be logged as a giant room.
                Assert.Equal(3, InteriorSupportSpawner.TrySpawnForRound(poses));
                DungeonCameraSpawner.RunSpawnPipeline(poses);
                Assert.Equal(3, DungeonCameraSpawner.Cameras.Count);
                Assert.Contains("pièce géante « GiantHall »", _game.Log);
                Assert.DoesNotContain("pièce géante « SmallRoom »", _game.Log);
            }
            finally
            {
                // Placed and Cameras are static lists; clearing them keeps this round's entries
                // out of other facts.
                InteriorSupportSpawner.Placed.Clear();
                DungeonCameraSpawner.Cameras.Clear();
                // Drop also destroys the mesh made with new Mesh, which destroying the GameObject
                // does not do.
                Drop(giant);
                Drop(small);
            }
        }

        [Fact]
        public void cctvsortie()
        {
            NetworkManager network = NetworkManager.Singleton;
            try
            {
                network.StartHost();
                // While the host runs, support spawning must be ready.
                Assert.True(InteriorSupportSpawner.IsSupportSpawnReady());
                // The host leaves: the network is shutting down.
                network.Shutdown();
                // Right after Shutdown, IsSupportSpawnReady must already return false.
                Assert.False(InteriorSupportSpawner.IsSupportSpawnReady());
            }
            finally
            {
                // Shutdown again in case an assert failed before the first call, then one frame is
                // run.
                network.Shutdown();
                EngineHost.Frame();
            }
        }

        [Fact]
        public void consolecosm()
        {
            // The local player, with his body model and a hat (a cosmetic clone).
            PlayerControllerB previous = GameNetworkManager.Instance.localPlayerController;
            // The current local player is kept in previous and restored in finally, because
            // GameNetworkManager.Instance is shared.
            var player = new GameObject("Player").AddComponent<PlayerControllerB>();
            player.thisPlayerModel = player.gameObject.AddComponent<SkinnedMeshRenderer>();
            var hat = new GameObject("Hat(Clone)");
            hat.transform.SetParent(player.transform, false);
            // The hat has its own MeshRenderer under the player, separate from thisPlayerModel.
            var hatRenderer = hat.AddComponent<MeshRenderer>();
            try
            {
                GameNetworkManager.Instance.localPlayerController = player;
                // The player takes the console view, then leaves it.
                MonitorFocus.EnterFocus();
                // In focus the hat must be hidden through forceRenderingOff while the body model
                // stays rendered.
                EngineHost.Frame();
                Assert.True(hatRenderer.forceRenderingOff);
                Assert.False(player.thisPlayerModel.forceRenderingOff);
                MonitorFocus.ExitFocus();
                EngineHost.Frame();
                // Leaving focus must render the hat again.
                Assert.False(hatRenderer.forceRenderingOff);
            }
            finally
            {
                // ExitFocus again so a failed assert never leaves the view in focus for later
                // facts.
                MonitorFocus.ExitFocus();
                EngineHost.Frame();
                GameNetworkManager.Instance.localPlayerController = previous;
                Object.DestroyImmediate(player.gameObject);
            }
        }

        [Fact]
        public void stashreserve()
        {
            // Three authored slots, the first two on the same spot; two stashes wanted.
            var slots = new List<Transform>();
            // Slots at x = 0 and 0.2 are 0.2 m apart; the one at 30 is far from both.
            foreach (float x in new[] { 0f, 0.2f, 30f })
            {
                var slot = new GameObject("StashSlot").transform;
                slot.position = new Vector3(x, 0f, 0f);
                slots.Add(slot);
            }
            try
            {
                // The call must return 0 here, and the log must report 2 slots chosen plus 1 kept
                // in reserve.
                Assert.Equal(0, InteriorSupportSpawner.PlaceCompanyStashes(slots, 2));
                Assert.Contains("LethalCCTV coffres : 2 emplacement(s) choisi(s) + 1 en réserve", _game.Log);
            }
            finally
            {
                // Placed is static and cleared in case the call recorded anything.
                InteriorSupportSpawner.Placed.Clear();
                foreach (Transform slot in slots) Object.DestroyImmediate(slot.gameObject);
            }
        }

        [Fact]
        public void y4mine()
        {
            // The Mineshaft: the entrance inside at the top, the caves reached by the elevator.
            var door = NavMeshHost.AddArea(new Bounds(Vector3.zero, new Vector3(4f, 0.1f, 4f)));
            // Two navmesh areas: a 4 by 4 patch at the origin for the entrance, and a 20 by 20
            // patch 30 m lower, centred at x = 50, for the caves.
            var caves = NavMeshHost.AddArea(new Bounds(new Vector3(50f, -30f, 0f), new Vector3(20f, 0.1f, 20f)));
            var elevator = new GameObject("MineshaftElevator").AddComponent<MineshaftElevatorController>();
            elevator.elevatorBottomPoint = new GameObject("ElevatorBottom").transform;
            // The elevator's bottom point is 1 m above the cave area's centre at y = -30.
            elevator.elevatorBottomPoint.position = new Vector3(50f, -29f, 0f);
            try
            {
                var valid = InteriorAnchorService.FilterValidEntrancePositions(new List<Vector3> { Vector3.zero });
                // The entrance is kept and the elevator bottom is added at y = -29.95, the top
                // face of the 0.1 m thick cave area (-30.05 to -29.95), not at the authored -29.
                Assert.Equal(new[] { Vector3.zero, new Vector3(50f, -29.95f, 0f) }, valid);
                Assert.Contains("bas de l'ascenseur de la Mineshaft ajouté aux portes intérieures (1 autre(s))", _game.Log);
            }
            finally
            {
                // Both areas are removed from the navmesh host so later facts do not find them.
                NavMeshHost.RemoveArea(door);
                NavMeshHost.RemoveArea(caves);
                Object.DestroyImmediate(elevator.elevatorBottomPoint.gameObject);
                Object.DestroyImmediate(elevator.gameObject);
            }
        }

        [Fact]
        public void grottes()
        {
            // A cave room whose rock floor stands 1.2 m above the room's origin; a pose authored at the origin.
            var tile = new GameObject("CaveRoom").AddComponent<Tile>();
            // The box's centre is at 0.6 and its height is 1.2, so the rock spans y 0 to 1.2 and
            // its top is 1.2 m above the origin.
            var rock = new GameObject("Rock").AddComponent<BoxCollider>();
            rock.center = new Vector3(0f, 0.6f, 0f);
            rock.size = new Vector3(20f, 1.2f, 20f);
            // A thin walkable area at y = 1.2 matches the rock's top.
            var walkable = NavMeshHost.AddArea(new Bounds(new Vector3(0f, 1.2f, 0f), new Vector3(20f, 0.05f, 20f)));
            try
            {
                // The pose at the origin must be accepted with its height raised to 1.2 (to 3
                // decimals), and both log lines must report the raise and the floor above the room
                // centre.
                Assert.True(InteriorPlacementService.TryAddCandidate(tile, Vector3.zero, new Vector3(0f, 1f, 1f)));
                Assert.Equal(1.2f, InteriorPlacementService.Candidates[0].Position.y, 3);
                Assert.Contains("Grottes (Y4NGZ) : emplacement reposé sur le sol réel (+1.20 m", _game.Log);
                Assert.Contains("Grottes (Y4NGZ) : sol plus haut que le centre de la pièce accepté", _game.Log);
            }
            finally
            {
                // Candidates is a static list, so it is emptied before the objects go.
                InteriorPlacementService.Candidates.Clear();
                NavMeshHost.RemoveArea(walkable);
                Object.DestroyImmediate(rock.gameObject);
                Object.DestroyImmediate(tile.gameObject);
            }
        }

        [Fact]
        public void kinematicvel()
        {
            // A held body: one part frozen (hooked limb), one free and moving; and an item put in a stash.
            var body = new GameObject("PlayerRagdoll").AddComponent<DeadBodyInfo>();
            // One kinematic part and one free part moving at (3, 0, 0); the body is attached to
            // the free part.
            var frozen = new GameObject("HookedLimb").AddComponent<Rigidbody>();
            frozen.isKinematic = true;
            var free = new GameObject("Arm").AddComponent<Rigidbody>();
            free.velocity = new Vector3(3f, 0f, 0f);
            body.attachedTo = free.transform;
            body.bodyParts = new[] { frozen, free };
            var loot = new GameObject("StashLoot");
            loot.AddComponent<Rigidbody>();
            var item = loot.AddComponent<GrabbableObject>();
            try
            {
                // Existing warnings are counted first, so only warnings raised by these calls
                // change the count.
                int warnings = Count(_game.Log, "kinematic body is not supported");
                body.LateUpdate();
                CompanyStashController.PrepareStashLoot(item);
                // The free part must end with zero velocity, no new kinematic warning may appear,
                // and both logs must say velocity was not given.
                Assert.Equal(Vector3.zero, free.velocity);
                Assert.Equal(warnings, Count(_game.Log, "kinematic body is not supported"));
                Assert.Contains("Corps : vitesse pas donnée à une pièce figée", _game.Log);
                Assert.Contains("Coffre LethalCCTV : vitesse pas donnée à l'objet « StashLoot »", _game.Log);
            }
            finally
            {
                Object.DestroyImmediate(body.gameObject);
                Object.DestroyImmediate(frozen.gameObject);
                Object.DestroyImmediate(free.gameObject);
                Object.DestroyImmediate(loot);
            }
        }

        /// <summary>
        /// Counts occurrences of part in text, overlaps included, because each search starts one
        /// character after the last match: "aa" in "aaa" counts 2. Returns 0 when part is absent.
        /// </summary>
        private static int Count(string text, string part)
        {
            int n = 0;
            for (int i = text.IndexOf(part); i >= 0; i = text.IndexOf(part, i + 1)) n++;
            return n;
        }

        [Fact]
        public void y4ngzsaveid()
        {
            // A file name of its own keeps this save apart from any other.
            const string file = "CctvTestsSave.es3";
            ES3.Save(SaveKey.IdentityKey, "partie-42", file);
            try
            {
                // Three frames of the mod asking which game this is: the save is read once.
                int reads = SaveKey.Reads;
                // Reads is a running counter; only its change over these calls is checked, so
                // earlier facts' reads do not matter.
                for (int i = 0; i < 3; i++)
                {
                    Assert.Equal(SaveIdentityStatus.PresentWithIdentity, SaveKey.ReadSaveIdentity(file, out string identity));
                    Assert.Equal("partie-42", identity);
                }
                // Three calls, one read: the identity is served from the first read afterwards.
                Assert.Equal(1, SaveKey.Reads - reads);
                // The save is deleted: the next call reads the file again and finds nothing.
                ES3.DeleteFile(file);
                Assert.Equal(SaveIdentityStatus.NoFile, SaveKey.ReadSaveIdentity(file, out string gone));
                Assert.Null(gone);
            }
            finally
            {
                // Deleted again so a failure before the first delete leaves no file behind.
                ES3.DeleteFile(file);
            }
        }

        [Fact]
        public void remotestow()
        {
            // The host must be running for item.NetworkObject.Spawn to work.
            NetworkManager.Singleton.StartHost();
            EngineHost.Frame();
            var weapon = new GameObject("Shovel");
            weapon.AddComponent<NetworkObject>();
            var item = weapon.AddComponent<GrabbableObject>();
            // Another player, holding the weapon; here it went on his back during his animation.
            var other = new GameObject("OtherPlayer").AddComponent<PlayerControllerB>();
            // other is a bare PlayerControllerB that is not spawned.
            try
            {
                item.NetworkObject.Spawn();
                other.currentlyHeldObjectServer = item;
                // Stow records the other player in Entries; the throw must remove him again.
                HeldItemStowService.Stow(other);
                // His throw arrives.
                var floor = new Vector3(4f, 0f, 2f);
                // The throw RPC is called directly with the floor as target; the weapon must land
                // exactly there, the held slot be empty, and the stow entry be gone.
                other.ThrowObjectClientRpc(false, false, floor, new NetworkObjectReference(item.NetworkObject));
                Assert.Equal(floor, weapon.transform.position);
                Assert.Null(other.currentlyHeldObjectServer);
                Assert.False(HeldItemStowService.Entries.ContainsKey(other));
                Assert.Contains("Y4NGZUpgrades : « Shovel » rangé chez nous pendant l'animation de", _game.Log);
            }
            finally
            {
                // Entries is static, so the player is removed even if the throw failed to do so.
                HeldItemStowService.Entries.Remove(other);
                Object.DestroyImmediate(other.gameObject);
                Object.DestroyImmediate(weapon);
                NetworkManager.Singleton.Shutdown();
                EngineHost.Frame();
            }
        }

        [Fact]
        public void y4preview()
        {
            // The player's copy for the preview: the mod's grab box (and the Rigidbody it requires), and the body model.
            var clone = new GameObject("Player(Clone)");
            // GrabBox requires a Rigidbody, which Unity adds along with it.
            clone.AddComponent<GrabBox>();
            clone.AddComponent<SkinnedMeshRenderer>();
            try
            {
                // Unity logs "Can't remove Rigidbody" when a component that depends on it is still
                // there; the count must not change, so the strip must remove GrabBox before its
                // Rigidbody.
                int refusals = Count(_game.Log, "Can't remove Rigidbody");
                // Only render components may remain: the body renderer stays, while GrabBox and
                // the Rigidbody go.
                PurchaseMenu.StripCloneToRenderComponents(clone);
                Assert.Null(clone.GetComponent<Rigidbody>());
                Assert.Null(clone.GetComponent<GrabBox>());
                Assert.NotNull(clone.GetComponent<SkinnedMeshRenderer>());
                Assert.Equal(refusals, Count(_game.Log, "Can't remove Rigidbody"));
            }
            finally
            {
                Object.DestroyImmediate(clone);
            }
        }

        // A room of the dungeon whose rendered size is `size`.
        private static Tile Room(string name, Vector3 size)
        {
            var tile = new GameObject(name).AddComponent<Tile>();
            // The mesh's bounds set the rendered size; Drop destroys this mesh later.
            tile.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) };
            tile.gameObject.AddComponent<MeshRenderer>();
            return tile;
        }

        private static void Drop(Tile tile)
        {
            // The mesh is destroyed on its own first, since the GameObject does not own it.
            Object.DestroyImmediate(tile.GetComponent<MeshFilter>().sharedMesh);
            Object.DestroyImmediate(tile.gameObject);
        }
    }
}
