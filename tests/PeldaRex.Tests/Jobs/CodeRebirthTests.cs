using System.Collections.Generic;
using System.IO;
using System.Linq;
using Biodiversity;
using Biodiversity.Creatures;
using Biodiversity.Creatures.Ogopogo;
using CodeRebirth.src.Content.DevTools;
using CodeRebirth.src.Content.Enemies;
using CodeRebirth.src.Content.Items;
using CodeRebirth.src.Content.Maps;
using CodeRebirth.src.Content.Weathers;
using CodeRebirth.src.MiscScripts;
using GameNetcodeStuff;
using HeavyItemSCPs.SCP.SCP178;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace PeldaRex.Tests.Jobs
{
    // Jobs on CodeRebirth, Biodiversity and HeavyItemSCPs, and three of the game's own errors
    // (bodies' tags, nearby players, explosions off a moon).
    [Collection("game")]
    public class CodeRebirthTests : CreatingTest
    {
        private readonly GameFixture _game;
        public CodeRebirthTests(GameFixture game) { _game = game; }

        private Item NewItem(string name, bool scrap)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            _created.Add(item);
            item.itemName = name;
            item.isScrap = scrap;
            item.spawnPrefab = EngineHost.MakePrefab(New<GrabbableObject>(name).gameObject);
            return item;
        }

        // The crate's list is still empty: it is filled with the terminal's shop items (no scrap),
        // and the draw gives one of them instead of "Acceptable items count is 0".
        [Fact]
        public void crate()
        {
            List<Item> previous = ItemCrate.ShopItemList;
            ItemCrate.ShopItemList = new List<Item>();
            try
            {
                Item shovel = NewItem("Pelle", false), bottle = NewItem("Bouteille", true);
                New<Terminal>().buyableItemsList = new[] { shovel, bottle, shovel };
                var crate = New<ItemCrate>();
                Item drawn = null;
                List<string> errors = GameFixture.Messages(LogType.Error, () => drawn = crate.GetRandomShopItem());
                Assert.Empty(errors);
                Assert.Same(shovel, drawn);
                Assert.Equal(new[] { shovel }, ItemCrate.ShopItemList);
            }
            finally
            {
                ItemCrate.ShopItemList = previous;
                DestroyCreated();
            }
        }

        // On the host, a Xui despawned without being used (round reset, firing) brings no Masked;
        // a used one still does.
        [Fact]
        public void xui()
        {
            NetworkManager.Singleton.StartHost();
            EngineHost.Frame();
            try
            {
                Xui Spawned(bool used)
                {
                    var go = new GameObject("Xui");
                    _created.Add(go);
                    go.AddComponent<NetworkObject>();
                    var xui = go.AddComponent<Xui>();
                    xui.beenUsed = used;
                    xui.NetworkObject.Spawn();
                    return xui;
                }
                Spawned(false).NetworkObject.Despawn(false);
                Assert.Null(GameObject.Find("MaskedPlayerEnemy"));
                Spawned(true).NetworkObject.Despawn(false);
                GameObject masked = GameObject.Find("MaskedPlayerEnemy");
                _created.Add(masked);
                Assert.NotNull(masked);
            }
            finally
            {
                NetworkManager.Singleton.Shutdown();
                EngineHost.Frame();
                DestroyCreated();
            }
        }

        // The hologram of an object whose script requires its Rigidbody: every component but the
        // mesh goes, without "Can't remove Rigidbody because PhysicsHazard depends on it".
        [Fact]
        public void hologram()
        {
            try
            {
                var source = New<MeshFilter>("Objet");
                source.gameObject.AddComponent<MeshRenderer>();
                source.gameObject.AddComponent<PhysicsHazard>();
                var copy = New<HologramCopy>();
                List<string> errors = GameFixture.Messages(LogType.Error, () => copy.SetUpHologram(source.gameObject));
                GameObject hologram = copy.HologramObject;
                _created.Add(hologram);
                Assert.Empty(errors);
                Assert.Equal(new[] { "Transform", "MeshFilter", "MeshRenderer" }, hologram.GetComponents<Component>().Select(c => c.GetType().Name));
                Assert.False(hologram.activeSelf);
            }
            finally
            {
                DestroyCreated();
            }
        }

        // The light detection of an object destroyed at takeoff stops without an exception.
        [Fact]
        public void crlight()
        {
            PlayerControllerB previous = GameNetworkManager.Instance.localPlayerController;
            try
            {
                New<StartOfRound>();
                GameNetworkManager.Instance.localPlayerController = New<PlayerControllerB>();
                var detector = New<DetectLightInSurroundings>();
                detector.transform.position = new Vector3(3f, 0f, 0f);
                EngineHost.Frame();
                Assert.Equal(0.25f, detector.lightValue, 3);
                List<string> errors = GameFixture.Messages(LogType.Exception, () =>
                {
                    Object.Destroy(detector.gameObject);
                    EngineHost.RunFor(2f);
                });
                Assert.Empty(errors);
                Assert.Contains("CodeRebirth : détection de lumière arrêtée proprement (objet détruit)", _game.Log);
            }
            finally
            {
                GameNetworkManager.Instance.localPlayerController = previous;
                DestroyCreated();
            }
        }

        // A SnailCat stored in the ship stays an item; outside the ship it still wakes up.
        [Fact]
        public void snailcat()
        {
            try
            {
                var inShip = New<FakeSnailCat>();
                inShip.isInShipRoom = true;
                var outside = New<FakeSnailCat>();
                EngineHost.Frame();
                Assert.True(inShip != null);
                Assert.True(outside == null);
            }
            finally
            {
                DestroyCreated();
            }
        }

        // No AI node near her target: the Mistress teleports to the nav mesh around it instead of
        // warning; with no nav mesh at all she tries again in 2 s, not at the next frame.
        [Fact]
        public void mistresstp()
        {
            NavMeshHost.Area ground = NavMeshHost.AddArea(new Bounds(Vector3.zero, new Vector3(100f, 1f, 100f)));
            try
            {
                var mistress = New<Mistress>();
                mistress.targetPlayer = New<PlayerControllerB>();
                mistress.allAINodes = new GameObject[0];
                List<string> warnings = GameFixture.Messages(LogType.Warning, () => mistress.TeleportRoutineServer());
                Assert.Empty(warnings);
                Assert.InRange(mistress.transform.position.magnitude, 5f, 35f);
                Assert.Equal(20f, mistress.teleporterTimer);

                NavMeshHost.RemoveArea(ground);
                mistress.teleporterTimer = 0f;
                mistress.TeleportRoutineServer();
                Assert.Equal(2f, mistress.teleporterTimer);
            }
            finally
            {
                NavMeshHost.RemoveArea(ground);
                DestroyCreated();
            }
        }

        // An explosion 1.5 m from the Mistress, whose body is a non-convex mesh: its distance is
        // taken on the mesh's bounds, without Unity's ClosestPoint warning, so she takes the
        // damage of that distance (before: the explosion's centre, full damage).
        [Fact]
        public void explodist()
        {
            try
            {
                var mistress = New<Mistress>();
                mistress.transform.position = new Vector3(2f, 0f, 0f);
                var body = new GameObject("Corps");
                body.transform.SetParent(mistress.transform, false);
                var mesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(1f, 4f, 4f)) };
                _created.Add(mesh);
                body.AddComponent<MeshCollider>().sharedMesh = mesh;
                List<string> warnings = GameFixture.Messages(LogType.Warning, () => CRUtilities.CreateExplosion(Vector3.zero, 50, 1f, 5f));
                Assert.Empty(warnings);
                Assert.Equal(75, mistress.health);
            }
            finally
            {
                DestroyCreated();
            }
        }

        private Meteors Meteor(bool muted)
        {
            var go = new GameObject("Meteor");
            _created.Add(go);
            go.SetActive(false);
            var source = go.AddComponent<AudioSource>();
            source.clip = AudioClip.Create("Meteore", 44100, 1, 44100, false);
            _created.Add(source.clip);
            source.enabled = !muted;
            var meteor = go.AddComponent<Meteors>();
            meteor.travelAudio = source;
            go.SetActive(true);
            return meteor;
        }

        // A decorative meteor the mod muted stays silent without "Can not play a disabled audio
        // source"; a meteor with its sound on still plays it.
        [Fact]
        public void meteorsilent()
        {
            try
            {
                Meteors muted = null, loud = null;
                List<string> warnings = GameFixture.Messages(LogType.Warning, () =>
                {
                    muted = Meteor(true);
                    loud = Meteor(false);
                    EngineHost.Frame();
                });
                Assert.Empty(warnings);
                Assert.False(muted.travelAudio.isPlaying);
                Assert.True(loud.travelAudio.isPlaying);
            }
            finally
            {
                DestroyCreated();
            }
        }

        // A sound Biodiversity keeps in a bundle without declaring it is loaded before the mod
        // closes the bundle, so it can still be played afterwards (no "File not found").
        [Fact]
        public void biosons()
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(BiodiversityPlugin).Assembly.Location), "Assets", "w2a_cries");
            try
            {
                AudioClip cry = AudioClip.Create("Cri", 44100, 1, 44100, false);
                _created.Add(cry);
                cry.preloadAudioData = false;
                cry.loadState = AudioDataLoadState.Unloaded;
                var prefab = EngineHost.MakePrefab(New<CreatureCalls>("Creature"));
                prefab.calls = new[] { cry };
                AssetBundle.Provide(path, prefab.gameObject);
                Assert.Single(BiodiversityPlugin.LoadPrefabs("w2a_cries"));
                EngineHost.Frame();
                List<string> errors = GameFixture.Messages(LogType.Error, () => Assert.True(cry.LoadAudioData()));
                Assert.Empty(errors);
                Assert.Equal(AudioDataLoadState.Loaded, cry.loadState);
            }
            finally
            {
                AssetBundle.Provide(path);
                DestroyCreated();
            }
        }

        // The game hands the Ogopogo's AI over (elevator, ownership): its unused agent stays off
        // instead of being turned on off the nav mesh ("Failed to create agent").
        [Fact]
        public void ogoagent()
        {
            try
            {
                var go = new GameObject("Ogopogo");
                _created.Add(go);
                go.SetActive(false);
                var ogopogo = go.AddComponent<OgopogoAI>();
                ogopogo.agent = go.AddComponent<NavMeshAgent>();
                ogopogo.agent.enabled = false;
                go.SetActive(true);
                List<string> warnings = GameFixture.Messages(LogType.Warning, () => ogopogo.SetClientCalculatingAI(true));
                Assert.Empty(warnings);
                Assert.False(ogopogo.agent.enabled);
                Assert.True(ogopogo.isClientCalculatingAI);
            }
            finally
            {
                DestroyCreated();
            }
        }

        // Joining: no local player yet, SCP-178 runs as a plain item without error; once the
        // player is linked, its own part runs.
        [Fact]
        public void scp178join()
        {
            PlayerControllerB previous = GameNetworkManager.Instance.localPlayerController;
            try
            {
                GameNetworkManager.Instance.localPlayerController = null;
                var glasses = New<SCP178Behavior>();
                glasses.Update();
                Assert.False(glasses.wornByLocalPlayer);
                Assert.Contains("HeavyItemSCPs : SCP-178 attend que le joueur soit relié", _game.Log);

                var player = New<PlayerControllerB>();
                player.currentlyHeldObjectServer = glasses;
                GameNetworkManager.Instance.localPlayerController = player;
                glasses.Update();
                Assert.True(glasses.wornByLocalPlayer);
            }
            finally
            {
                GameNetworkManager.Instance.localPlayerController = previous;
                DestroyCreated();
            }
        }

        // The body of player 6 (id 5) gets a tag the game defines instead of "Tag: PlayerRagdoll5
        // is not defined"; player 3's keeps its own.
        [Fact]
        public void bodytags()
        {
            try
            {
                var sixth = New<DeadBodyInfo>();
                sixth.playerObjectId = 5;
                sixth.Start();
                Assert.Equal("PlayerRagdoll1", sixth.tag);
                var third = New<DeadBodyInfo>();
                third.playerObjectId = 2;
                third.Start();
                Assert.Equal("PlayerRagdoll2", third.tag);
            }
            finally
            {
                DestroyCreated();
            }
        }

        // A slot whose player was destroyed (disconnect) is skipped: the nearby player is still
        // found, without an error.
        [Fact]
        public void nearplayers()
        {
            try
            {
                var round = New<StartOfRound>();
                PlayerControllerB me = New<PlayerControllerB>(), gone = New<PlayerControllerB>(), near = New<PlayerControllerB>();
                near.isPlayerControlled = gone.isPlayerControlled = true;
                near.transform.position = new Vector3(3f, 0f, 0f);
                round.allPlayerScripts = new[] { me, gone, near };
                Object.DestroyImmediate(gone.gameObject);
                Assert.True(me.NearOtherPlayers(10f));
                Assert.False(me.NearOtherPlayers(2f));
            }
            finally
            {
                DestroyCreated();
            }
        }

        // An explosion in orbit (no moon loaded): the effect appears, without the moon's map
        // container and without damage.
        [Fact]
        public void explosion()
        {
            RoundManager previous = RoundManager.Instance;
            RoundManager.Instance = null;
            try
            {
                var round = New<StartOfRound>();
                round.inShipPhase = true;
                round.explosionPrefab = EngineHost.MakePrefab(new GameObject("Explosion"));
                _created.Add(round.explosionPrefab);
                Landmine.SpawnExplosion(Vector3.zero, true, 1f, 5f, 50);
                GameObject effect = GameObject.Find("Explosion(Clone)");
                _created.Add(effect);
                Assert.NotNull(effect);
                Assert.Contains("Explosion hors lune (en orbite) : effet créé sans le conteneur de la lune, sans dégâts en orbite", _game.Log);
            }
            finally
            {
                RoundManager.Instance = previous;
                DestroyCreated();
            }
        }
    }
}
