using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using com.github.zehsteam.ImmersiveEntrance.Helpers;
using com.github.zehsteam.ImmersiveEntrance.Managers;
using com.github.zehsteam.ImmersiveEntrance.Objects;
using BetterSprayPaint.Ngo;
using Chameleon.Overrides;
using Dawn;
using Frailty.Patches;
using LCLegDayMod;
using PremiumScraps.CustomEffects;
using RuntimeIcons.Components;
using Mirage.Unity;
using UniversalRadar.Patches;
using UsualScrap.Behaviors;
using WesleysInteriorTools.Features;
using Xunit;
using Object = UnityEngine.Object;

namespace PeldaRex.Tests
{
    // Jobs on interior mods and their neighbours: WesleysInteriorTools, Mirage, UsualScrap,
    // ImmersiveEntrance, Chameleon, UniversalRadar, BetterSprayPaint, LCLegDayMod, PremiumScraps,
    // Frailty and RuntimeIcons.
    [Collection("game")]
    public class InteriorModsTests
    {
        private readonly GameFixture _game;
        public InteriorModsTests(GameFixture game) { _game = game; }

        // Unity's error messages logged while action runs.
        private static List<string> Errors(Action action)
        {
            var errors = new List<string>();
            Application.LogCallback listener = (message, stack, type) =>
            {
                if (type == LogType.Error || type == LogType.Exception) errors.Add(message);
            };
            Application.logMessageReceived += listener;
            try
            {
                action();
            }
            finally
            {
                Application.logMessageReceived -= listener;
            }
            return errors;
        }

        // Runs action during a frame, as the game runs its code (a Destroy then waits for the end
        // of the frame).
        private static void InFrame(Action action)
        {
            EngineHost.BeforeFrame += action;
            try
            {
                EngineHost.Frame();
            }
            finally
            {
                EngineHost.BeforeFrame -= action;
            }
        }

        [Fact]
        public void wesleyjoin()
        {
            GameNetworkManager network = GameNetworkManager.Instance;
            PlayerControllerB previous = network.localPlayerController;
            network.localPlayerController = null;
            var go = new GameObject("SteamIdEvent");
            var shown = new GameObject("Surprise");
            var player = new GameObject("Player").AddComponent<PlayerControllerB>();
            try
            {
                shown.SetActive(false);
                player.playerUsername = "Wesley";
                var ev = go.AddComponent<SteamIdEvent>();
                ev.playerNames = new[] { "Wesley" };
                ev.eventObject = shown;
                // While the player joins there is no local player yet (before: NullReferenceException).
                ev.RunEvent();
                EngineHost.Frame();
                Assert.False(shown.activeSelf);
                // Once connected to his player object, the event runs.
                network.localPlayerController = player;
                EngineHost.Frame();
                Assert.True(shown.activeSelf);
            }
            finally
            {
                Object.Destroy(go);
                Object.Destroy(shown);
                Object.Destroy(player.gameObject);
                network.localPlayerController = previous;
            }
        }

        [Fact]
        public void wesleypuzzles()
        {
            NetworkManager.Singleton.StartHost();
            var go = new GameObject("CrossButtonPuzzle");
            try
            {
                go.AddComponent<NetworkObject>();
                var puzzle = go.AddComponent<CrossButtonPuzzleController>();
                var codepad = go.AddComponent<CodepadController>();
                go.GetComponent<NetworkObject>().Spawn();
                NetworkManager client = NetcodeHost.ConnectClient();
                // The puzzle and the codepad start on a client: the host-only draws (an
                // Initialise...ServerRpc, a listed draw) are not called there (before: "Only the
                // owner can invoke a ServerRpc").
                using (NetcodeHost.ActAs(client))
                {
                    Assert.Empty(Errors(() =>
                    {
                        puzzle.InitialiseButtonsServerRpc();
                        codepad.GetCodeServerRpc(4);
                    }));
                }
                Assert.Empty(puzzle.buttonOrder);
                Assert.Equal(-1, codepad.code);
                // The host draws them: every button once, a four-digit code.
                puzzle.InitialiseButtonsServerRpc();
                codepad.GetCodeServerRpc(4);
                Assert.Equal(new[] { 0, 1, 2, 3 }, puzzle.buttonOrder.OrderBy(b => b));
                Assert.Equal(4, codepad.code.ToString().Length);
            }
            finally
            {
                GameFixture.EndSession();
                Object.Destroy(go);
            }
        }

        [Fact]
        public void optionalobjective()
        {
            NetworkManager.Singleton.StartHost();
            var objective = new GameObject("OptionalObjective");
            var kept = new GameObject("HostObjective");
            try
            {
                objective.AddComponent<NetworkObject>().Spawn();
                NetworkManager client = NetcodeHost.ConnectClient();
                // On a client, no controller in this interior: the spawned objective is left for
                // the host to despawn (before: "Destroy a spawned NetworkObject on a non-host client").
                using (NetcodeHost.ActAs(client))
                {
                    objective.AddComponent<OptionalObjectivePrefab>();
                    Assert.Empty(Errors(() => EngineHost.Frames(3)));
                }
                Assert.True(objective != null);
                Assert.Contains("objectif « OptionalObjective » pas détruit chez ce joueur", _game.Log);
                // On the host it is destroyed as before.
                kept.AddComponent<OptionalObjectivePrefab>();
                EngineHost.Frames(3);
                Assert.True(kept == null);
            }
            finally
            {
                GameFixture.EndSession();
                Object.Destroy(objective);
                Object.Destroy(kept);
            }
        }
        [Fact]
        public void miragejoin()
        {
            var mimic = new GameObject("Mimic");
            GameObject voiceChat = null;
            try
            {
                // A monster copies a voice while the player joins, before voice chat has started
                // (before: NullReferenceException in MimicVoice.Awake, voice never prepared).
                var voice = mimic.AddComponent<MimicVoice.MimicVoice>();
                EngineHost.Frame();
                Assert.Null(voice.voiceChannel);
                // Voice chat starts: the voice is prepared then.
                voiceChat = new GameObject("DissonanceSetup");
                EngineHost.Frame();
                Assert.Equal("DissonanceSetup/Mimic", voice.voiceChannel);
                Assert.Contains("Mirage : chat vocal pas encore prêt pendant l'arrivée", _game.Log);
            }
            finally
            {
                Object.Destroy(mimic);
                Object.Destroy(voiceChat);
            }
        }

        [Fact]
        public void injector()
        {
            NetworkManager.Singleton.StartHost();
            var go = new GameObject("Autoinjector");
            try
            {
                go.AddComponent<NetworkObject>();
                var injector = go.AddComponent<ProductivityAutoinjectorScript>();
                go.GetComponent<NetworkObject>().Spawn();
                NetworkManager client = NetcodeHost.ConnectClient();
                // A player joins with a used autoinjector in the ship: its state is left to the
                // host (before: "Only the owner can invoke a ServerRpc").
                using (NetcodeHost.ActAs(client))
                {
                    Assert.Empty(Errors(() => injector.LoadItemSaveData(1)));
                }
                Assert.False(injector.usedUp);
                // The host loads it.
                injector.LoadItemSaveData(1);
                Assert.True(injector.usedUp);
            }
            finally
            {
                GameFixture.EndSession();
                Object.Destroy(go);
            }
        }

        [Fact]
        public void scissors()
        {
            var go = new GameObject("Scissors");
            var player = new GameObject("Player").AddComponent<PlayerControllerB>();
            try
            {
                var scissors = go.AddComponent<SizableScissorsScript>();
                scissors.playerHeldBy = player;
                scissors.isHeld = true;
                player.activatingItem = true;
                // Dropped without having been used: no loop to stop (before: "routine is null",
                // the drop left half done).
                scissors.DiscardItem();
                Assert.False(scissors.isHeld);
                Assert.False(player.activatingItem);
                // Used, then dropped: the loop stops.
                scissors.playerHeldBy = player;
                scissors.ItemActivate(true);
                scissors.DiscardItem();
                int snips = scissors.snips;
                EngineHost.Frames(2);
                Assert.Equal(snips, scissors.snips);
                Assert.Null(scissors.coroutine);
            }
            finally
            {
                Object.Destroy(go);
                Object.Destroy(player.gameObject);
            }
        }
        // A main entrance (id 0) with the named parts as children.
        private static EntranceTeleport Entrance(string name, bool outside, params string[] parts)
        {
            var entrance = new GameObject(name).AddComponent<EntranceTeleport>();
            entrance.isEntranceToBuilding = outside;
            foreach (string part in parts) new GameObject(part).transform.SetParent(entrance.transform, false);
            return entrance;
        }

        private static readonly string[] DoorParts = { "ViewBlocker", "DoorFrame", "DoorLeft", "DoorRight" };

        [Fact]
        public void immersive()
        {
            EntranceTeleport outside = Entrance("EntranceTeleportA", true, DoorParts);
            try
            {
                // No main door tried this round: linking is skipped (before: NullReferenceException).
                EntranceManager.Reset();
                EntranceManager.LinkMainEntrancePortals();
                // The Company: a portal outside, no main door inside. The lone portal is removed,
                // an info line replaces the error.
                EntranceManager.Reset();
                EntranceManager.SpawnDoorPortal(outside);
                var portal = EntranceManager.OutsideMainEntrance.DoorPortal;
                InFrame(EntranceManager.LinkMainEntrancePortals);
                Assert.True(portal == null);
                Assert.Contains("ImmersiveEntrance : porte principale non reconnue (dedans) sur", _game.Log);
            }
            finally
            {
                EntranceManager.Reset();
                Object.Destroy(outside.gameObject);
            }
        }

        [Fact]
        public void entreepanneau()
        {
            // Inside entrance that is a plain panel: a mesh, no frame, no doors, no view blocker.
            EntranceTeleport inside = Entrance("EntranceTeleportPanneau", false);
            EntranceTeleport bare = null;
            GameObject door = null;
            var mesh = new Mesh();
            try
            {
                inside.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                var panel = inside.gameObject.AddComponent<MeshRenderer>();
                EntranceManager.Reset();
                // (before: "missing ViewBlocker", no portal on this side.)
                Assert.Empty(Errors(() => EntranceManager.SpawnDoorPortal(inside)));
                EntranceObjects parts = EntranceManager.InsideMainEntrance.EntranceObjects;
                Assert.Same(mesh, parts.ViewBlocker.GetComponent<MeshFilter>().sharedMesh);
                Assert.False(panel.enabled);
                Assert.NotNull(parts.DoorFrame);
                Assert.NotNull(EntranceManager.InsideMainEntrance.DoorPortal);

                // No panel either: the room's modelled door beside the entrance serves as its door,
                // and the portal's screen stands in the doorway, 1.6 m up.
                EntranceManager.Reset();
                bare = Entrance("EntranceTeleportSansPanneau", false);
                door = new GameObject("DoorModel");
                door.transform.position = new Vector3(0.8f, 0f, 0f);
                door.AddComponent<MeshFilter>().sharedMesh = mesh;
                door.AddComponent<MeshRenderer>();
                Assert.Empty(Errors(() => EntranceManager.SpawnDoorPortal(bare)));
                Assert.Same(door, EntranceManager.InsideMainEntrance.EntranceObjects.DoorLeft);
                Assert.Equal(1.6f, EntranceManager.InsideMainEntrance.DoorPortal.transform.Find("Pivot").position.y, 3);
            }
            finally
            {
                EntranceManager.Reset();
                Object.Destroy(inside.gameObject);
                Object.Destroy(bare?.gameObject);
                Object.Destroy(door);
                Object.Destroy(mesh);
            }
        }

        [Fact]
        public void deepframe()
        {
            // Liminal House: the inside frame is stored under the right door.
            EntranceTeleport inside = Entrance("EntranceTeleportLiminal", false, "ViewBlocker", "DoorLeft", "DoorRight");
            var frame = new GameObject("DoorFrame");
            try
            {
                frame.transform.SetParent(inside.transform.Find("DoorRight"), false);
                // (before: null, "missing DoorFrame", no immersive door inside.)
                Assert.Same(frame, EntranceObjectsHelper.GetEntranceObjects(inside).DoorFrame);
            }
            finally
            {
                Object.Destroy(inside.gameObject);
            }
        }
        [Fact]
        public void chameleondoor()
        {
            var bare = new GameObject("SteelDoorMapModel");
            var door = new GameObject("SteelDoorMapModel (1)");
            var mesh = new Mesh { name = "SteelDoor" };
            var material = new Material((Shader)null);
            try
            {
                bare.AddComponent<MeshFilter>();
                bare.AddComponent<MeshRenderer>();
                door.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = door.AddComponent<MeshRenderer>();
                DoorMaterialsFixer.doorMaterial = material;
                // A door without a model is passed over; the next door still gets its material
                // (before: NullReferenceException, pass stopped).
                DoorMaterialsFixer.Apply();
                Assert.Same(material, renderer.sharedMaterial);
            }
            finally
            {
                DoorMaterialsFixer.doorMaterial = null;
                Object.Destroy(bare);
                Object.Destroy(door);
                Object.Destroy(mesh);
                Object.Destroy(material);
            }
        }

        [Fact]
        public void radardependents()
        {
            var copy = new GameObject("TerrainRadarCopy");
            try
            {
                copy.AddComponent<MeshFilter>();
                copy.AddComponent<MeshRenderer>();
                copy.AddComponent<DawnSurface>();
                // (before: "Can't remove MeshCollider because DawnSurface depends on it", the collider
                // stayed on the radar copy.)
                Assert.Empty(Errors(() => RadarContourPatches.CleanComponents(copy)));
                Assert.Null(copy.GetComponent<MeshCollider>());
                Assert.Null(copy.GetComponent<DawnSurface>());
                Assert.NotNull(copy.GetComponent<MeshRenderer>());
            }
            finally
            {
                Object.Destroy(copy);
            }
        }
        [Fact]
        public void spraysession()
        {
            NetworkManager.Singleton.StartHost();
            var go = new GameObject("BetterSprayPaintSession");
            try
            {
                go.AddComponent<NetworkObject>();
                go.AddComponent<SessionData>();
                // The host spawns the session: its settings are filled at once (before: 0 until a
                // player's first Update).
                go.GetComponent<NetworkObject>().Spawn();
                Assert.Equal(4f, SessionData.MaxSize);
                Assert.Contains("BetterSprayPaint : réglages de la partie remplis dès l'apparition de la session (taille maximale : 4)", _game.Log);
            }
            finally
            {
                GameFixture.EndSession();
                Object.Destroy(go);
                SessionData.Instance = null;
            }
        }

        [Fact]
        public void spraydepth()
        {
            var go = new GameObject("PlayerNetExt");
            try
            {
                var player = go.AddComponent<PlayerNetExt>();
                // Session settings not filled (maximum 0): the size is set through a chain of
                // nested calls, which the diagnostic reports.
                SessionData.Instance = null;
                player.SetPaintSizeServerRpc(4f);
                Assert.Equal(0f, player.paintSize);
                Assert.Contains("Diagnostic : BetterSprayPaint.SetPaintSizeServerRpc s'appelle lui-même (profondeur 6", _game.Log);
            }
            finally
            {
                Object.Destroy(go);
            }
        }
        [Fact]
        public void legdayslot()
        {
            var go = new GameObject("LegDay");
            var player = new GameObject("Player").AddComponent<PlayerControllerB>();
            var bottle = new GameObject("Bottle").AddComponent<GrabbableObject>();
            try
            {
                var legDay = go.AddComponent<LegDayBehaviour>();
                LegDayBehaviour.playerController = player;
                // The belt item in hand (slot 50): read as the game reads it (before:
                // IndexOutOfRangeException every frame).
                player.ItemOnlySlot = bottle;
                player.currentItemSlot = 50;
                EngineHost.Frames(2);
                Assert.Same(bottle, legDay.heldItem);
            }
            finally
            {
                LegDayBehaviour.playerController = null;
                Object.Destroy(go);
                Object.Destroy(player.gameObject);
                Object.Destroy(bottle.gameObject);
            }
        }

        [Fact]
        public void stickdiscard()
        {
            var go = new GameObject("LegendaryStick");
            var player = new GameObject("Player").AddComponent<PlayerControllerB>();
            try
            {
                var stick = go.AddComponent<LegendaryStick>();
                // Dropped on this client after its holder left (before: NullReferenceException).
                stick.isHeld = true;
                stick.DiscardItem();
                Assert.False(stick.isHeld);
                // Dropped by a holder still there: his "activating" state ends.
                stick.playerHeldBy = player;
                player.activatingItem = true;
                stick.DiscardItem();
                Assert.False(player.activatingItem);
            }
            finally
            {
                Object.Destroy(go);
                Object.Destroy(player.gameObject);
            }
        }

        [Fact]
        public void frailtyvapeur()
        {
            var valve = new GameObject("SteamValve").AddComponent<SteamValveHazard>();
            try
            {
                // A valve that burst and was repaired: no more gas (before: gas every frame).
                valve.valveHasBurst = true;
                valve.valveHasBeenRepaired = true;
                int before = SteamValveHazardPatch.gasFrames;
                valve.Update();
                Assert.Equal(before, SteamValveHazardPatch.gasFrames);
                Assert.True(valve.valveHasBurst);
                // Not repaired yet: the gas goes on.
                valve.valveHasBeenRepaired = false;
                valve.Update();
                Assert.Equal(before + 1, SteamValveHazardPatch.gasFrames);
            }
            finally
            {
                Object.Destroy(valve.gameObject);
            }
        }

        [Fact]
        public void iconedetruit()
        {
            var camera = new GameObject("RuntimeIconsCamera").AddComponent<CameraQueueComponent>();
            var item = ScriptableObject.CreateInstance<Item>();
            var scrap = new GameObject("Scrap").AddComponent<GrabbableObject>();
            var texture = new Texture2D(1, 1);
            Sprite error = Sprite.Create(texture, new Rect(0, 0, 1, 1), Vector2.zero);
            try
            {
                item.itemName = "Vase";
                scrap.itemProperties = item;
                var render = new RenderingResult
                {
                    Request = new RenderingRequest { GrabbableObject = scrap, ErrorSprite = error },
                    IsEmpty = true,
                };
                // The object was destroyed before its photo: the empty photo's error icon is not
                // kept, the next spawn takes a new photo (before: blank icon all game).
                Object.DestroyImmediate(scrap.gameObject);
                Assert.True(camera.PullLastRender(render));
                Assert.Null(item.itemIcon);
                Assert.Contains("RuntimeIcons : photo de « Vase » prise sur un objet déjà détruit", _game.Log);
            }
            finally
            {
                Object.Destroy(camera.gameObject);
                Object.Destroy(item);
                Object.Destroy(error);
                Object.Destroy(texture);
            }
        }
    }
}
