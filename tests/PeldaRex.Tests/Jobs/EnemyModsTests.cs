using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Arachnophilia.Patches;
using BepInEx.Configuration;
using FairAI;
using FairAI.Patches;
using GameNetcodeStuff;
using HarmonyLib;
using LethalThings.MonoBehaviours;
using MoreShipUpgrades.UpgradeComponents.TierUpgrades.Player;
using NightmareFoxyLC;
using RollingGiant;
using RollingGiant.Settings;
using ShyGuy.AI;
using SoulDev;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Welcome_To_Ooblterra;
using Welcome_To_Ooblterra.Enemies;
using Xunit;
using FairAIPlugin = FairAI.Plugin;
using Menstalker = Menstalker_ybdkSKB.Menstalker_ybdkSKB;
using Object = UnityEngine.Object;

namespace PeldaRex.Tests
{
    // Jobs on the enemy mods: FairAI, LethalThings, Rolling Giant, Welcome To Ooblterra, the
    // spiders (Arachnophilia, SpiderPositionFix), Soul Devourer, Shy Guy, NightmareFoxy, Menstalker.
    [Collection("game")]
    public class EnemyModsTests
    {
        private readonly GameFixture _game;
        public EnemyModsTests(GameFixture game) { _game = game; }

        private readonly List<Object> _made = new List<Object>();

        // An enemy of type T with its two sound sources and an enemy type of that name.
        private T Enemy<T>(string name) where T : EnemyAI
        {
            var go = new GameObject(name);
            _made.Add(go);
            T enemy = go.AddComponent<T>();
            enemy.creatureSFX = go.AddComponent<AudioSource>();
            enemy.creatureVoice = go.AddComponent<AudioSource>();
            enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>();
            enemy.enemyType.enemyName = name;
            _made.Add(enemy.enemyType);
            return enemy;
        }

        private T Made<T>(T thing) where T : Object
        {
            _made.Add(thing);
            return thing;
        }

        private void DestroyMade()
        {
            foreach (Object o in _made)
            {
                if (o != null) Object.DestroyImmediate(o);
            }
            _made.Clear();
        }

        private string LogSince(int length) => _game.Log.Substring(length);

        // Whether the engine logged a message holding text (the fixes' own lines may quote it).
        private static bool EngineSaid(string written, string text) =>
            Regex.IsMatch(written, "Unity Log\\] [^\n]*" + Regex.Escape(text));

        [Fact]
        public void fairaicache()
        {
            var allMobs = (ConfigEntry<bool>)FairAIPlugin.Instance.Config["Boomba", "BoombaAllMobs"];
            try
            {
                // Asked every frame by every turret and Boomba: after the first walk through its
                // settings, the answers come from memory.
                for (int i = 0; i < 1100; i++) Assert.True(FairAIPlugin.Can("BoombaAllMobs"));
                Assert.Contains("FairAI : réglages relus depuis la mémoire", _game.Log);
                // A setting changed in game: the next answer is the new one.
                allMobs.Value = false;
                Assert.False(FairAIPlugin.Can("BoombaAllMobs"));
                Assert.False(FairAIPlugin.CanMob("BoombaAllMobs", ".Boomba", "Centipede"));
            }
            finally
            {
                allMobs.Value = true;
            }
        }

        [Fact]
        public void fairai()
        {
            NetworkManager host = NetworkManager.Singleton;
            host.StartHost();
            int sent = 0;
            host.CustomMessagingManager.RegisterNamedMessageHandler(TurretAIPatch.ClearMessage, (sender, reader) => sent++);
            try
            {
                var go = Made(new GameObject("Turret"));
                go.AddComponent<NetworkObject>();
                var turret = go.AddComponent<Turret>();
                // The moon's scene-placed objects are gathered before their network spawn: the
                // turret has FairAI's module by then (before: added after, "FAIR_AI missing").
                host.SceneManager.PopulateScenePlacedObjects(SceneManager.GetActiveScene());
                FAIR_AI ai = go.GetComponent<FAIR_AI>();
                Assert.NotNull(ai);
                // An idle turret is cleared every frame: "no target" goes out once.
                for (int i = 0; i < 3; i++) TurretAIPatch.ClearTarget(turret, ai);
                Assert.Equal(1, sent);
                // After a new target, the next clear goes out again.
                TurretAIPatch.SetCurrentTarget(turret, ai, Enemy<EnemyAI>("Centipede"));
                TurretAIPatch.ClearTarget(turret, ai);
                TurretAIPatch.ClearTarget(turret, ai);
                Assert.Equal(2, sent);
                Assert.Null(ai.targetWithRotation);
            }
            finally
            {
                host.CustomMessagingManager?.UnregisterNamedMessageHandler(TurretAIPatch.ClearMessage);
                DestroyMade();
                host.Shutdown();
                EngineHost.Frame();
            }
        }

        [Fact]
        public void fairboots()
        {
            var sand = Made(new GameObject("Quicksand")).AddComponent<QuicksandTrigger>();
            var water = Made(new GameObject("Water")).AddComponent<QuicksandTrigger>();
            water.isWater = true;
            var player = Made(new GameObject("Player")).AddComponent<PlayerControllerB>();
            Collider body = player.gameObject.AddComponent<CapsuleCollider>();
            RubberBoots.Active = true;
            try
            {
                // Rubber Boots bought: FairAI's quicksand and water no longer count as a hindrance
                // and slow half as much (before: ignored).
                sand.OnTriggerEnter(body);
                Assert.Equal(0, player.isMovementHindered);
                Assert.Equal(0.8f, player.hinderedMultiplier, 3);
                sand.OnExit(body);
                water.OnTriggerEnter(body);
                Assert.Equal(0, player.isMovementHindered);
                Assert.Equal(0.8f, player.hinderedMultiplier, 3);
                water.OnExit(body);
                // Without the boots, FairAI's values as before.
                RubberBoots.Active = false;
                sand.OnTriggerEnter(body);
                Assert.Equal(1, player.isMovementHindered);
                Assert.Equal(1.6f, player.hinderedMultiplier, 3);
            }
            finally
            {
                RubberBoots.Active = false;
                DestroyMade();
            }
        }

        [Fact]
        public void crivide()
        {
            try
            {
                var enemy = Enemy<EnemyAI>("Hoarding bug");
                enemy.enemyType.hitBodySFX = Made(AudioClip.Create("HitBody", 4410, 1, 44100, false));
                int before = _game.Log.Length;
                // A creature with a body sound but no cry is hit, by the game and through FairAI:
                // the body sound plays, the missing cry is not asked for.
                enemy.HitEnemy(1, null, true);
                Assert.True(enemy.creatureSFX.isPlaying);
                EnemyAIPatch.BaseHitEnemy(enemy, 1, null, true, -1);
                Assert.False(EngineSaid(LogSince(before), "PlayOneShot was called with a null AudioClip"));
                Assert.Contains("(fonction de FairAI) : cri absent pas demandé", _game.Log);
            }
            finally
            {
                DestroyMade();
            }
        }

        [Fact]
        public void boombamonsters()
        {
            NetworkManager.Singleton.StartHost();
            var allMobs = (ConfigEntry<bool>)FairAIPlugin.Instance.Config["Boomba", "BoombaAllMobs"];
            allMobs.Value = false;
            try
            {
                var boomba = Enemy<RoombaAI>("Boomba");
                boomba.gameObject.AddComponent<NetworkObject>();
                boomba.gameObject.AddComponent<BoxCollider>();
                var monster = Enemy<EnemyAI>("Centipede");
                monster.transform.position = new Vector3(0.5f, 0f, 0f);
                monster.gameObject.AddComponent<BoxCollider>();
                monster.gameObject.AddComponent<EnemyAICollisionDetect>().mainScript = monster;
                // A monster FairAI's settings leave out steps on the Boomba: nothing.
                boomba.DoAIInterval();
                Assert.False(boomba.explosionRequested);
                // One FairAI lets set it off (Flowerman.Boomba): it goes off as for a player.
                monster.enemyType.enemyName = "Flowerman";
                boomba.DoAIInterval();
                Assert.True(boomba.explosionRequested);
            }
            finally
            {
                allMobs.Value = true;
                DestroyMade();
                NetworkManager.Singleton.Shutdown();
                EngineHost.Frame();
            }
        }

        [Fact]
        public void teletrap()
        {
            try
            {
                var trap = Made(new GameObject("TeleporterTrap")).AddComponent<TeleporterTrap>();
                trap.destination = Made(new GameObject("Destination")).transform;
                trap.destination.position = new Vector3(50f, 0f, 0f);
                var dead = Enemy<EnemyAI>("Killed");
                var gone = Enemy<EnemyAI>("Removed");
                trap.StartCoroutine(trap.TeleportEnemyCoroutine(dead));
                trap.StartCoroutine(trap.TeleportEnemyCoroutine(gone));
                // During the charge one is killed, the other removed.
                dead.isEnemyDead = true;
                Object.Destroy(gone.gameObject);
                int before = _game.Log.Length;
                EngineHost.RunFor(trap.chargeTime + 0.5f);
                Assert.Equal(Vector3.zero, dead.transform.position);
                Assert.Empty(trap.teleportingAI);
                Assert.False(EngineSaid(LogSince(before), "Exception"));
            }
            finally
            {
                DestroyMade();
            }
        }

        [Fact]
        public void rollinggiant()
        {
            NetworkManager menu = NetworkManager.Singleton;
            CustomConfig.CurrentAi = null;
            try
            {
                // In a game, the host's choice is taken as before.
                menu.StartHost();
                CustomConfig.SetCurrentAi();
                Assert.Equal(CustomConfig.AiType, CustomConfig.CurrentAi);
                menu.Shutdown();
                EngineHost.Frame();
                // Leaving the game, the NetworkManager is already gone: no error.
                CustomConfig.CurrentAi = null;
                NetcodeHost.RunAs(null, CustomConfig.SetCurrentAi);
                Assert.Null(CustomConfig.CurrentAi);
            }
            finally
            {
                CustomConfig.CurrentAi = null;
                if (menu.IsListening)
                {
                    menu.Shutdown();
                    EngineHost.Frame();
                }
            }
        }

        [Fact]
        public void rgplace()
        {
            StartOfRound previous = StartOfRound.Instance;
            Made(new GameObject("StartOfRound")).AddComponent<StartOfRound>();
            try
            {
                GameObject Node(string tag, Vector3 at)
                {
                    var node = Made(new GameObject(tag) { tag = tag });
                    node.transform.position = at;
                    return node;
                }
                GameObject inside = Node("AINode", new Vector3(0f, -50f, 0f));
                Node("OutsideAINode", new Vector3(0f, 0f, 100f));
                // An outside giant that came out of a vent inside: ranged inside, with the inside
                // nodes (before: outside, searching nodes it could not reach).
                var giant = Enemy<RollingGiantAI>("Rolling Giant");
                giant.enemyType.isOutsideEnemy = true;
                giant.transform.position = new Vector3(0f, -48f, 0f);
                giant.Init(0f);
                Assert.False(giant.isOutside);
                Assert.Equal(new[] { inside }, giant.allAINodes);
            }
            finally
            {
                DestroyMade();
                StartOfRound.Instance = previous;
            }
        }

        private static int _asked;
        private static void Asked() => _asked++;

        [Fact]
        public void ooblterralight()
        {
            StartOfRound previousRound = StartOfRound.Instance;
            TimeOfDay previousTime = TimeOfDay.Instance;
            var ear = new Harmony("PeldaRex.Tests.ooblterralight");
            ear.Patch(AccessTools.Method(typeof(WTOBase), nameof(WTOBase.IsOnOoblterra)), prefix: new HarmonyMethod(typeof(EnemyModsTests), nameof(Asked)));
            _asked = 0;
            try
            {
                var round = Made(new GameObject("StartOfRound")).AddComponent<StartOfRound>();
                round.currentLevel = Made(ScriptableObject.CreateInstance<SelectableLevel>());
                round.currentLevel.PlanetName = "41 Experimentation";
                var time = Made(new GameObject("TimeOfDay")).AddComponent<TimeOfDay>();
                time.sunDirect = Made(new GameObject("SunDirect")).AddComponent<Light>();
                time.sunIndirect = Made(new GameObject("SunIndirect")).AddComponent<Light>();
                // Every frame on another moon: Ooblterra asks once where it is (before: each time).
                for (int i = 0; i < 20; i++) WTOBase.SpoofLightValues();
                Assert.Equal(1, _asked);
                // On Ooblterra its lights are still set.
                round.currentLevel = Made(ScriptableObject.CreateInstance<SelectableLevel>());
                round.currentLevel.PlanetName = WTOBase.MoonName;
                WTOBase.SpoofLightValues();
                Assert.Equal("ActualSun", time.sunDirect.name);
                Assert.Equal("ActualIndirect", time.sunIndirect.name);
            }
            finally
            {
                ear.UnpatchAll(ear.Id);
                DestroyMade();
                StartOfRound.Instance = previousRound;
                TimeOfDay.Instance = previousTime;
            }
        }

        [Fact]
        public void ooblterra()
        {
            NetworkManager.Singleton.StartHost();
            try
            {
                var lurker = Enemy<LurkerAI>("Lurker");
                var net = lurker.gameObject.AddComponent<NetworkObject>();
                net.Spawn();
                var eye = Enemy<EyeSecAI>("Eye Security");
                int before = _game.Log.Length;
                EngineHost.Frames(3);
                // The unfinished Lurker is removed by the host at its start (before: an error
                // every frame); Eye Security runs as before.
                Assert.False(net.IsSpawned);
                Assert.True(lurker == null);
                Assert.Contains("« Lurker » est un monstre inachevé", LogSince(before));
                Assert.False(EngineSaid(LogSince(before), "NullReferenceException"));
                Assert.True(eye.enabled);
                Assert.False(eye.isEnemyDead);
            }
            finally
            {
                DestroyMade();
                NetworkManager.Singleton.Shutdown();
                EngineHost.Frame();
            }
        }

        [Fact]
        public void ooblterratarget()
        {
            StartOfRound previous = StartOfRound.Instance;
            NetworkManager.Singleton.StartHost();
            NetworkManager client = NetcodeHost.ConnectClient();
            try
            {
                var round = Made(new GameObject("StartOfRound")).AddComponent<StartOfRound>();
                PlayerControllerB first = Made(new GameObject("Player0")).AddComponent<PlayerControllerB>();
                PlayerControllerB second = Made(new GameObject("Player1")).AddComponent<PlayerControllerB>();
                round.allPlayerScripts = new[] { first, second };
                EyeSecAI Eye(ulong owner)
                {
                    var eye = Enemy<EyeSecAI>("Eye Security");
                    eye.gameObject.AddComponent<NetworkObject>().SpawnInternal(false, owner, false);
                    return eye;
                }
                EyeSecAI hosts = Eye(NetworkManager.ServerClientId);
                EyeSecAI clients = Eye(client.LocalClientId);
                // The owner (host) picks player 0; a client that does not own it sees player 1:
                // its pick is not sent (before: the target followed the last client heard).
                hosts.SetTargetServerRpc(0);
                using (NetcodeHost.ActAs(client))
                {
                    hosts.SetTargetServerRpc(1);
                    // Its own Eye Security: sent as before.
                    clients.SetTargetServerRpc(1);
                }
                Assert.Same(first, hosts.targetPlayer);
                Assert.Same(second, clients.targetPlayer);
            }
            finally
            {
                DestroyMade();
                StartOfRound.Instance = previous;
                GameFixture.EndSession();
            }
        }

        [Fact]
        public void arachnobody()
        {
            try
            {
                var spider = Enemy<SandSpiderAI>("Bunker Spider");
                var real = Made(new GameObject("Body")).AddComponent<DeadBodyInfo>();
                spider.currentlyHeldBody = real;
                spider.StartCoroutine(SandSpiderUpdatePatch.InstantiateRagdoll(spider));
                // The nest's fake body waits while the spider holds a real one (before: the real
                // body was replaced by the fake).
                EngineHost.RunFor(SandSpiderUpdatePatch.Delay + 0.5f);
                Assert.Same(real, spider.currentlyHeldBody);
                // Body hung up: the fake one comes.
                spider.currentlyHeldBody = null;
                EngineHost.Frames(2);
                Assert.NotNull(spider.currentlyHeldBody);
                Made(spider.currentlyHeldBody.gameObject);
            }
            finally
            {
                DestroyMade();
            }
        }

        [Fact]
        public void spidercocoons()
        {
            try
            {
                var spider = Enemy<SandSpiderAI>("Bunker Spider");
                spider.gameObject.AddComponent<Animator>();
                spider.spoolPlayerSFX = Made(AudioClip.Create("Spool", 4410, 1, 44100, false));
                spider.mouthTarget = Made(new GameObject("Mouth")).transform;
                int before = _game.Log.Length;
                // Another player's spider, no body held in this game: nothing to wrap or hang.
                spider.turnBodyIntoWebCoroutine = spider.StartCoroutine(spider.turnBodyIntoWeb());
                spider.HangBodyFromCeiling();
                EngineHost.Frames(2);
                Assert.Null(spider.turnBodyIntoWebCoroutine);
                // A body dropped during the wrap: the wrap is cancelled.
                var body = Made(new GameObject("Body")).AddComponent<DeadBodyInfo>();
                body.attachedTo = spider.mouthTarget;
                spider.currentlyHeldBody = body;
                spider.turnBodyIntoWebCoroutine = spider.StartCoroutine(spider.turnBodyIntoWeb());
                EngineHost.RunFor(0.3f);
                Assert.True(spider.spoolingPlayerBody);
                spider.currentlyHeldBody = null;
                EngineHost.RunFor(1f);
                Assert.False(spider.spoolingPlayerBody);
                Assert.Null(spider.turnBodyIntoWebCoroutine);
                string written = LogSince(before);
                Assert.False(EngineSaid(written, "Tried to wrap body but it could not be found"));
                Assert.False(EngineSaid(written, "Held body was null"));
                Assert.False(EngineSaid(written, "Exception"));
            }
            finally
            {
                DestroyMade();
            }
        }

        [Fact]
        public void spiderdead()
        {
            try
            {
                var spider = Enemy<SandSpiderAI>("Bunker Spider");
                spider.agent = spider.gameObject.AddComponent<UnityEngine.AI.NavMeshAgent>();
                spider.agent.enabled = false;
                spider.isEnemyDead = true;
                int before = _game.Log.Length;
                // A dead spider's agent stays off (before: turned on every frame, off the nav
                // mesh: "Failed to create agent" every frame).
                EngineHost.Frames(3);
                Assert.False(spider.agent.enabled);
                Assert.False(EngineSaid(LogSince(before), "Failed to create agent"));
                // A living one gets it back as before.
                spider.isEnemyDead = false;
                EngineHost.Frame();
                Assert.True(spider.agent.enabled);
            }
            finally
            {
                DestroyMade();
            }
        }

        [Fact]
        public void souldevcry()
        {
            try
            {
                var soul = Enemy<SoulDevourerAI>("Soul Devourer");
                soul.moaiSound = Made(AudioClip.Create("Moai", 21 * 1000, 1, 1000, false));
                int before = _game.Log.Length;
                // An interrupted cry asks for 30 s of a 21 s clip: it starts at 9 s.
                soul.moaiSoundPlayClientRpc(30f);
                Assert.Equal(9f, soul.creatureVoice.time, 1);
                // A streamed clip not loaded yet: loaded, then the position is set.
                AudioClip streamed = Made(AudioClip.Create("MoaiStream", 21 * 1000, 1, 1000, true));
                streamed.loadState = AudioDataLoadState.Unloaded;
                soul.moaiSound = streamed;
                soul.moaiSoundPlayClientRpc(5f);
                EngineHost.Frames(3);
                Assert.InRange(soul.creatureVoice.time, 5f, 5.5f);
                Assert.False(EngineSaid(LogSince(before), "invalid seek position"));
            }
            finally
            {
                DestroyMade();
            }
        }

        [Fact]
        public void shyguyaudio()
        {
            try
            {
                var shy = Enemy<ShyGuyAI>("Shy Guy");
                AudioClip streamed = Made(AudioClip.Create("Scream", 21 * 1000, 1, 1000, true));
                streamed.loadState = AudioDataLoadState.Unloaded;
                AudioClip loaded = Made(AudioClip.Create("Cry", 21 * 1000, 1, 1000, false));
                shy.audioFxClips = new[] { streamed, loaded };
                int before = _game.Log.Length;
                // A clip not loaded yet: it is loaded, the position left at the start.
                shy.PlayAudioFxOnLocalClient(0, 5f);
                Assert.NotEqual(AudioDataLoadState.Unloaded, streamed.loadState);
                // A position past the end of the clip: not set.
                shy.PlayAudioFxOnLocalClient(1, 25f);
                Assert.Equal(0f, shy.creatureSFX.time, 1);
                Assert.False(EngineSaid(LogSince(before), "invalid seek position"));
            }
            finally
            {
                DestroyMade();
            }
        }

        [Fact]
        public void foxyporte()
        {
            NetworkManager.Singleton.StartHost();
            NetworkManager client = NetcodeHost.ConnectClient();
            try
            {
                var door = Made(new GameObject("Door"));
                door.AddComponent<NetworkObject>().Spawn();
                var foxy = Enemy<FoxyAi>("Foxy");
                foxy.smashedDoor = door;
                int before = _game.Log.Length;
                // On a client, the smashed door is left to the host (before: "Destroy a spawned
                // NetworkObject on a non-host client is not valid").
                using (NetcodeHost.ActAs(client))
                {
                    foxy.StartCoroutine(foxy.TurnOffC());
                    EngineHost.RunFor(1f);
                }
                Assert.True(door != null);
                Assert.False(EngineSaid(LogSince(before), "non-host client is not valid"));
                Assert.Contains("NightmareFoxy : porte enfoncée « Door » laissée à l'hôte", _game.Log);
                // The host destroys it.
                foxy.StartCoroutine(foxy.TurnOffC());
                EngineHost.RunFor(1f);
                Assert.True(door == null);
            }
            finally
            {
                DestroyMade();
                GameFixture.EndSession();
            }
        }

        [Fact]
        public void menstalkerronde()
        {
            try
            {
                var stalker = Enemy<Menstalker>("Menstalker");
                var roam = new AISearchRoutine { inProgress = true };
                stalker.currentSearch = roam;
                // Roaming, it spots a player: the roam stops and the stalk begins (before:
                // NullReferenceException every interval, the roam going on).
                stalker.targetPlayer = Made(new GameObject("Player")).AddComponent<PlayerControllerB>();
                stalker.DoAIInterval();
                Assert.False(roam.inProgress);
                Assert.Null(stalker.currentSearch);
                Assert.Equal(1, stalker.currentBehaviourStateIndex);
            }
            finally
            {
                DestroyMade();
            }
        }
    }
}
