using System;
using System.Linq;
using DiversityRemastered;
using DiversityRemastered.Misc;
using DiversityRemastered.Monsters;
using GameNetcodeStuff;
using GraphicsAPI.CustomPostProcessing;
using HarmonyLib;
using InsanityMod.Network;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PeldaRex.Tests.Jobs
{
    // Diversity (save, Watcher, Bracken, stairs, screen effects, floppy screen), InsanityMod,
    // ScannableTools and the game's own voice, scrap, reverb, prefab and end-of-round fixes: each
    // seen at work on what the game or the mod does after the start.
    [Collection("game")]
    public class DiversityMoreTests
    {
        private readonly GameFixture _game;
        public DiversityMoreTests(GameFixture game) { _game = game; }


        // Quitting as the host: the network has already stopped (Netcode's IsHost is false), the
        // game still knows it hosts: Diversity's data is saved with the game's. A player who only
        // joined saves none.
        [Fact]
        public void diversitysave()
        {
            GameNetworkManager game = GameNetworkManager.Instance;
            string saved = game.currentSaveFileName;
            string hostFile = "PeldaRexTests-" + Guid.NewGuid().ToString("N");
            string clientFile = "PeldaRexTests-" + Guid.NewGuid().ToString("N");
            try
            {
                DiversityManager.disksRead = 3;
                game.currentSaveFileName = hostFile;
                game.isHostingGame = true;
                game.SaveGame();
                Assert.Equal(3, ES3.Load("Diversity_DisksRead", hostFile, 0));

                game.currentSaveFileName = clientFile;
                game.isHostingGame = false;
                game.SaveGame();
                Assert.False(ES3.KeyExists("Diversity_DisksRead", clientFile));
            }
            finally
            {
                game.isHostingGame = false;
                game.currentSaveFileName = saved;
                DiversityManager.disksRead = 0;
                ES3.DeleteFile(hostFile);
                ES3.DeleteFile(clientFile);
            }
        }

        // A player's side: the body arrives before its grabbable part; the Watcher waits for the
        // part and carries the body. A part that never comes: given up after 5 s, said in the log.
        [Fact]
        public void watchercorps()
        {
            var player = new GameObject("Player").AddComponent<PlayerControllerB>();
            var lost = new GameObject("Player 2").AddComponent<PlayerControllerB>();
            lost.playerUsername = "Joueur sans corps complet";
            var watcher = new GameObject("Watcher").AddComponent<WatcherAI>();
            var body = new GameObject("Body").AddComponent<DeadBodyInfo>();
            var lostBody = new GameObject("Body 2").AddComponent<DeadBodyInfo>();
            var part = new GameObject("BodyPart").AddComponent<RagdollGrabbableObject>();
            int from = _game.Log.Length;
            try
            {
                watcher.StartCoroutine(watcher.WaitForBody(player));
                watcher.StartCoroutine(watcher.WaitForBody(lost));
                EngineHost.Frame();
                player.deadBody = body;
                lost.deadBody = lostBody;
                EngineHost.Frames(3);
                body.grabBodyObject = part;
                EngineHost.Frames(2);
                Assert.True(part.isHeldByEnemy);

                EngineHost.RunFor(5.5f);
                Assert.Contains("corps de Joueur sans corps complet sans partie attrapable après 5 s", _game.LogSince(from));
                Assert.DoesNotContain("NullReferenceException", _game.LogSince(from));
            }
            finally
            {
                Object.DestroyImmediate(watcher.gameObject);
                Object.DestroyImmediate(part.gameObject);
                Object.DestroyImmediate(body.gameObject);
                Object.DestroyImmediate(lostBody.gameObject);
                Object.DestroyImmediate(player.gameObject);
                Object.DestroyImmediate(lost.gameObject);
            }
        }

        // The apparatus is taken: a player who does not own the Bracken no longer asks the server
        // for its anger (no "Only the owner" error); a player who owns it still does.
        [Fact]
        public void brakencolere()
        {
            GameFixture.StartHost();
            var go = new GameObject("Flowerman");
            go.AddComponent<NetworkObject>();
            var bracken = go.AddComponent<FlowermanAI>();
            var revamp = go.AddComponent<BrakenRevamp>();
            int from = _game.Log.Length;
            try
            {
                bracken.NetworkObject.Spawn();
                NetworkManager client = NetcodeHost.ConnectClient();
                using (NetcodeHost.ActAs(client)) revamp.CheckAnger();
                Assert.DoesNotContain("Only the owner can invoke a ServerRpc", _game.LogSince(from));
                Assert.Equal(0f, bracken.angerMeter);

                bracken.NetworkObject.Despawn(false);
                bracken.NetworkObject.SpawnInternal(false, client.LocalClientId, false);
                using (NetcodeHost.ActAs(client)) revamp.CheckAnger();
                Assert.Equal(revamp.angerTime, bracken.angerMeter);
            }
            finally
            {
                GameFixture.EndSession();
                if (go != null) Object.DestroyImmediate(go);
            }
        }

        // Right after the network stopped (game quit): InsanityMod's report and the Diversity
        // stairs' removal do nothing instead of failing.
        [Fact]
        public void netstopped()
        {
            var stairs = new GameObject("Stairs").AddComponent<StairsManager>();
            int from = _game.Log.Length;
            try
            {
                GameFixture.StartHost();
                NetworkManager.Singleton.Shutdown();
                EngineHost.Frame();
                InsanityNetworkHandler.ReportLiveInsanity();
                Object.DestroyImmediate(stairs.gameObject);
                string log = _game.LogSince(from);
                Assert.DoesNotContain("NullReferenceException", log);
                Assert.Contains("Diversity : escalier détruit après l’arrêt du réseau", log);
            }
            finally
            {
                if (stairs != null) Object.DestroyImmediate(stairs.gameObject);
                GameFixture.EndSession();
            }
        }

        // A session cut during the join left Diversity's screen-effects subscription: the next
        // game starts with only its own one.
        [Fact]
        public void diversityfx()
        {
            Action before = CustomPostProcessingManager.OnLoad;
            StartOfRound first = null, second = null;
            try
            {
                first = new GameObject("StartOfRound").AddComponent<StartOfRound>();
                EngineHost.Frame();
                Object.DestroyImmediate(first.gameObject);
                second = new GameObject("StartOfRound").AddComponent<StartOfRound>();
                EngineHost.Frame();
                Assert.Single(CustomPostProcessingManager.OnLoad.GetInvocationList(),
                    d => d.Method.DeclaringType == typeof(DiversityManager));
            }
            finally
            {
                if (first != null) Object.DestroyImmediate(first.gameObject);
                if (second != null) Object.DestroyImmediate(second.gameObject);
                CustomPostProcessingManager.OnLoad = before;
            }
        }

        // The floppy reader's screen camera is drawn about 10 times a second while a player's
        // camera is near, never when it is far (before: every frame).
        [Fact]
        public void floppyscreen()
        {
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            var reader = new GameObject("Floppy Reader(Clone)");
            var screen = new GameObject("ScreenCamera").AddComponent<Camera>();
            screen.transform.SetParent(reader.transform, false);
            screen.targetTexture = new RenderTexture(256, 256, 16);
            var view = new GameObject("PlayerCamera").AddComponent<Camera>();
            view.transform.position = new Vector3(5f, 0f, 0f);
            round.activeCamera = view;
            try
            {
                // The runner is made at the game's start and finds the screen at its next scan
                // (every 3 s).
                EngineHost.RunFor(3.2f);
                float start = Time.realtimeSinceStartup;
                int drawn = DrawnFrames(screen, 60);
                // At most 10 draws per second of (real) time, at least one.
                Assert.InRange(drawn, 1, (int)((Time.realtimeSinceStartup - start) * 10f) + 2);
                view.transform.position = new Vector3(100f, 0f, 0f);
                EngineHost.Frames(2);
                Assert.Equal(0, DrawnFrames(screen, 60));
            }
            finally
            {
                Object.DestroyImmediate(reader);
                Object.DestroyImmediate(view.gameObject);
                Object.DestroyImmediate(round.gameObject);
            }
        }

        // Scrap without a scan node gets one built like the game's when its value is set (before:
        // the game's SetScrapValue failed); a tool's node is left to ScannableTools.
        [Fact]
        public void scannodes()
        {
            Item vaseItem = ScriptableObject.CreateInstance<Item>();
            vaseItem.isScrap = true;
            vaseItem.itemName = "Vase doré";
            Item toolItem = ScriptableObject.CreateInstance<Item>();
            toolItem.itemName = "Pelle";
            var vase = new GameObject("Vase").AddComponent<GrabbableObject>();
            vase.itemProperties = vaseItem;
            var tool = new GameObject("Pelle").AddComponent<GrabbableObject>();
            tool.itemProperties = toolItem;
            try
            {
                vase.SetScrapValue(45);
                ScanNodeProperties node = vase.GetComponentInChildren<ScanNodeProperties>();
                Assert.Equal("Vase doré", node.headerText);
                Assert.Equal("Value: $45", node.subText);
                Assert.NotNull(node.GetComponent<BoxCollider>());

                EngineHost.Frame();
                Assert.Equal(new[] { "ScanNode (ScannableTools)" }, tool.GetComponentsInChildren<ScanNodeProperties>(true).Select(n => n.name));
            }
            finally
            {
                Object.DestroyImmediate(vase.gameObject);
                Object.DestroyImmediate(tool.gameObject);
                Object.DestroyImmediate(vaseItem);
                Object.DestroyImmediate(toolItem);
            }
        }

        // End of round: the voice object of a player who left (kept inactive) is not given to a
        // player slot; a voice object switched back on (the player came back) gets its source.
        [Fact]
        public void voicerefresh()
        {
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            var player = new GameObject("Player").AddComponent<PlayerControllerB>();
            round.allPlayerScripts = new[] { player };
            var departed = new GameObject("Voice (departed)").AddComponent<PlayerVoiceIngameSettings>();
            departed.gameObject.SetActive(false);
            var voice = new GameObject("Voice").AddComponent<PlayerVoiceIngameSettings>();
            try
            {
                round.RefreshPlayerVoicePlaybackObjects();
                Assert.Same(voice, player.currentVoiceChatIngameSettings);

                AudioSource source = departed.gameObject.AddComponent<AudioSource>();
                departed.gameObject.SetActive(true);
                Assert.Same(source, departed.voiceAudio);
            }
            finally
            {
                Object.DestroyImmediate(departed.gameObject);
                Object.DestroyImmediate(voice.gameObject);
                Object.DestroyImmediate(player.gameObject);
                Object.DestroyImmediate(round.gameObject);
            }
        }

        // The Watcher holds a useless nested NetworkObject in its hand: removed from its
        // registered prefab when the main menu starts, and from a Watcher built during the game
        // just before it spawns (no "nested NetworkObjects" error).
        [Fact]
        public void nestednet()
        {
            GameObject prefab = EngineHost.MakePrefab(WatcherAI.Model("Watcher"));
            NetworkConfig config = NetworkManager.Singleton.NetworkConfig;
            config.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
            MenuManager menu = null;
            GameObject built = null;
            int from = _game.Log.Length;
            try
            {
                menu = new GameObject("MenuManager").AddComponent<MenuManager>();
                EngineHost.Frame();
                Assert.Single(prefab.GetComponentsInChildren<NetworkObject>(true));

                GameFixture.StartHost();
                built = WatcherAI.Model("Watcher (built)");
                built.GetComponent<NetworkObject>().Spawn();
                Assert.Single(built.GetComponentsInChildren<NetworkObject>(true));
                Assert.DoesNotContain("nested NetworkObjects", _game.LogSince(from));
            }
            finally
            {
                GameFixture.EndSession();
                if (built != null) Object.DestroyImmediate(built);
                if (menu != null) Object.DestroyImmediate(menu.gameObject);
                config.Prefabs.Remove(prefab);
                Object.DestroyImmediate(prefab);
                config.ClearConfigHash();
            }
        }

        // Host: scrap spawned on a shelf without NetworkObject is put on it at its start (before:
        // InvalidParentException and the scrap left outside).
        [Fact]
        public void scrapparent()
        {
            GameFixture.StartHost();
            var shelf = new GameObject("Etagere");
            var scrap = new GameObject("Vase");
            scrap.AddComponent<NetworkObject>();
            scrap.AddComponent<GrabbableObject>().spawnParent = shelf.transform;
            int from = _game.Log.Length;
            try
            {
                scrap.GetComponent<NetworkObject>().Spawn();
                EngineHost.Frame();
                Assert.Same(shelf.transform, scrap.transform.parent);
                Assert.DoesNotContain("InvalidParentException", _game.LogSince(from));
            }
            finally
            {
                GameFixture.EndSession();
                if (scrap != null) Object.DestroyImmediate(scrap);
                Object.DestroyImmediate(shelf);
            }
        }

        // A reverb zone with an ambience change without sound: the change is dropped at its start
        // (before: an error each round), the one with a sound stays.
        [Fact]
        public void reverb()
        {
            var zone = new GameObject("ReverbZone").AddComponent<AudioReverbTrigger>();
            var sound = new switchToAudio { audio = zone.gameObject.AddComponent<AudioSource>(), turnAudioOn = true };
            zone.audioChanges = new[] { new switchToAudio { turnAudioOn = true }, sound };
            int from = _game.Log.Length;
            try
            {
                EngineHost.Frame();
                Assert.Equal(new[] { sound }, zone.audioChanges);
                Assert.DoesNotContain("NullReferenceException", _game.LogSince(from));
            }
            finally
            {
                Object.DestroyImmediate(zone.gameObject);
            }
        }

        // A mod left an entry without a prefab in the network prefab list: removed when the game
        // starts.
        [Fact]
        public void nullprefab()
        {
            NetworkPrefabs prefabs = NetworkManager.Singleton.NetworkConfig.Prefabs;
            var list = (System.Collections.Generic.List<NetworkPrefab>)AccessTools.Field(typeof(NetworkPrefabs), "m_Prefabs").GetValue(prefabs);
            var empty = new NetworkPrefab();
            list.Add(empty);
            StartOfRound round = null;
            try
            {
                round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
                Assert.DoesNotContain(empty, prefabs.Prefabs);
            }
            finally
            {
                list.Remove(empty);
                if (round != null) Object.DestroyImmediate(round.gameObject);
            }
        }

        // End of round with a player who never reports his revival: the ship goes on after 10 s
        // instead of waiting for ever.
        [Fact]
        public void eogwait()
        {
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            round.connectedPlayersAmount = 1;
            round.inShipPhase = false;
            int from = _game.Log.Length;
            try
            {
                round.StartCoroutine(round.EndOfGame());
                round.PlayerHasRevivedServerRpc();
                EngineHost.RunFor(5f);
                Assert.False(round.inShipPhase);
                EngineHost.RunFor(6f);
                Assert.True(round.inShipPhase);
                Assert.Contains("attente des joueurs ranimés arrêtée au bout de 10 s", _game.LogSince(from));
            }
            finally
            {
                Object.DestroyImmediate(round.gameObject);
            }
        }

        private static int DrawnFrames(Camera camera, int frames)
        {
            int drawn = 0;
            for (int i = 0; i < frames; i++)
            {
                EngineHost.Frame();
                if (camera.enabled) drawn++;
            }
            return drawn;
        }
    }
}
