/*
 * Calls DawnLib, LethalLevelLoader, LethalConstellations, Remnants, CodeRebirth, LunarConfig and
 * WesleyMoonScripts code directly from xUnit facts, each creating only the objects its case needs.
 * Each fact then checks the outcome and lines in _game.Log. New(name) and NewItem record what they
 * make in _created so DestroyCreated removes it. Static registries a fact touches, such as
 * PatchedContent lists, LethalContent.Items or Collections, are saved, cleared or replaced by hand
 * in finally. Facts that start a network host end with GameFixture.EndSession.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CodeRebirth.src.Content.Maps;
using Dawn;
using Dawn.Internal;
using Dawn.Utils;
using GameNetcodeStuff;
using LunarConfig.Objects.Config;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PeldaRex.Tests.Jobs
{
    // More DawnLib rows (stored furniture, parenting, ambient sounds, the lever, save files, keys,
    // shop words), then LethalLevelLoader, LethalConstellations and Remnants: each fix seen at work
    // on what the mod does after the start.
    [Collection("game")]
    public class DawnMoreTests : CreatingTest
    {
        private readonly GameFixture _game;
        public DawnMoreTests(GameFixture game) { _game = game; }

        /// <summary>
        /// Makes a bare named GameObject and records it in _created so DestroyCreated removes it
        /// with everything else.
        /// </summary>
        private GameObject New(string name)
        {
            var go = new GameObject(name);
            _created.Add(go);
            return go;
        }

        // A network object spawned by the host.
        private NetworkObject Spawned(string name, bool parentSync = true)
        {
            // Spawn is called at once, so a host must already be running; parentSync false turns
            // off Netcode's automatic parent syncing for this object.
            NetworkObject no = New(name).AddComponent<NetworkObject>();
            no.AutoObjectParentSync = parentSync;
            no.Spawn();
            return no;
        }

        [Fact]
        public void dawnspawn()
        {
            NetworkManager.Singleton.StartHost();
            EngineHost.Frame();
            try
            {
                // A piece of furniture stored away: spawned, inactive. DawnLib's data is applied
                // once it is spawned, by a wait that now runs on PeldaRex.
                NetworkObject stored = Spawned("Terminal de caméras dawnspawn");
                // Deactivated after spawning, so the object is spawned but inactive.
                stored.gameObject.SetActive(false);
                bool applied = false;
                // No frame runs between this call and the assert, so OnSpawn must run its action
                // at once for an object that is already spawned, even an inactive one.
                stored.OnSpawn(() => applied = true);
                Assert.True(applied);
                Assert.Contains("« Terminal de caméras dawnspawn » est rangé (inactif)", _game.Log);
            }
            finally
            {
                DestroyCreated();
                GameFixture.EndSession();
            }
        }

        [Fact]
        public void dawnparent()
        {
            NetworkManager.Singleton.StartHost();
            EngineHost.Frame();
            try
            {
                // StartOfRound's elevatorTransform points at a spawned ship object for the
                // furniture to follow.
                New("StartOfRound").AddComponent<StartOfRound>().elevatorTransform = Spawned("Vaisseau dawnparent").transform;
                // A teddy bear whose model refuses network parenting.
                NetworkObject teddy = Spawned("Nounours dawnparent", parentSync: false);
                GameObject placement = New("Placement");
                placement.transform.SetParent(teddy.transform);
                var placeable = placement.AddComponent<PlaceableShipObject>();
                placeable.parentObject = teddy.gameObject;

                // Collects warnings raised during the awake hook; the first argument is the
                // original Awake to call, which does nothing here.
                List<string> seen = GameFixture.Messages(LogType.Warning, () => SaveDataPatch.OnPlaceableShipObjectAwake(_ => { }, placeable));
                Assert.DoesNotContain(seen, m => m.Contains("parenting of object"));
                Assert.Contains("« Nounours dawnparent » suit le vaisseau comme les meubles du jeu de base", _game.Log);
                // TrackedPlaceables is static, so the entry is removed before the objects are
                // destroyed.
                SaveDataPatch.TrackedPlaceables.Remove(placeable);
            }
            finally
            {
                DestroyCreated();
                GameFixture.EndSession();
            }
        }

        [Fact]
        public void silencedambient()
        {
            try
            {
                // A one-second mono clip: 44100 samples at 44100 Hz on one channel.
                AudioClip clip = AudioClip.Create("battement", 44100, 1, 44100, false);
                _created.Add(clip);
                // A plain ambient player whose source is switched off: no sound, no warning, the
                // wait starts again.
                var player = New("Lampe dawn").AddComponent<AmbientNoisePlayer>();
                // The source is disabled, so any attempt to play it would raise Unity's
                // disabled-source warning.
                player._ambientAudioSource = player.gameObject.AddComponent<AudioSource>();
                player._ambientAudioSource.enabled = false;
                player.ambientClips = new[] { clip };
                List<string> seen = GameFixture.Messages(LogType.Warning, player.PlayRandomAmbientSound);
                Assert.DoesNotContain("Can not play a disabled audio source", seen);
                // ambientTimer must be set back to minWait, so the player waits and then tries
                // again.
                Assert.Equal(player.minWait, player.ambientTimer);

                // A Mimic crate drawn silent (its heartbeat object off): the heartbeat is back.
                GameObject crate = New("Caisse Mimic");
                // crateType WoodenMimic makes this the Mimic crate case.
                crate.AddComponent<ItemCrate>().crateType = CrateType.WoodenMimic;
                var mimic = crate.AddComponent<AmbientNoisePlayer>();
                var heart = new GameObject("Battement");
                heart.transform.SetParent(crate.transform);
                mimic._ambientAudioSource = heart.AddComponent<AudioSource>();
                // The heartbeat object is switched off after its source is added, so the source
                // exists but is inactive.
                heart.SetActive(false);
                mimic.ambientClips = new[] { clip };
                mimic.PlayRandomAmbientSound();
                // Playing must reactivate the heartbeat object and leave its source playing.
                Assert.True(heart.activeSelf);
                Assert.True(mimic._ambientAudioSource.isPlaying);
            }
            finally { DestroyCreated(); }
        }

        [Fact]
        public void dawnplaceable()
        {
            try
            {
                // Interior decor carrying the furniture component, no parent, out of the ship.
                var decor = New("PlacementCollider").AddComponent<PlaceableShipObject>();
                // The decor has no parentObject and no ship above it.
                bool awake = false;
                // The original Awake must still run, but the decor must not be tracked as ship
                // furniture.
                SaveDataPatch.OnPlaceableShipObjectAwake(_ => awake = true, decor);
                Assert.True(awake);
                Assert.DoesNotContain(decor, SaveDataPatch.TrackedPlaceables);
                Assert.Contains("« PlacementCollider » (décor d'intérieur", _game.Log);
            }
            finally { DestroyCreated(); }
        }

        [Fact]
        public void dawnlever()
        {
            try
            {
                var networker = New("DawnMoonNetworker").AddComponent<DawnMoonNetworker>();
                // One player, the default reference, is marked Done, so everyone counts as ready.
                networker._playerStates[default(PlayerControllerReference)] = DawnMoonNetworker.BundleState.Done;
                // Everyone is ready, but this game has not noted the moon yet: the lever waits.
                List<string> seen = GameFixture.Messages(LogType.Exception, () =>
                {
                    // Exceptions logged during the check and the two frames after it are
                    // collected; none may be a NullReferenceException while _currentMoonKey is
                    // unset.
                    networker.CheckReadyAndUpdateUI();
                    EngineHost.Frames(2);
                });
                Assert.DoesNotContain(seen, m => m.Contains("NullReferenceException"));
                Assert.False(networker.leverUnlocked);
                Assert.Contains("DawnLib : levier pas encore rendu", _game.Log);

                // The moon noted: the lever is handed back.
                networker._currentMoonKey = new NamespacedKey("dawn_lib", "moon_dawnlever");
                // With the moon key set, the next check must unlock the lever within two frames.
                networker.CheckReadyAndUpdateUI();
                EngineHost.Frames(2);
                Assert.True(networker.leverUnlocked);
            }
            finally { DestroyCreated(); }
        }
            [Fact]
        public void dawnbundlestate()
        {
            GameNetworkManager gnm = GameNetworkManager.Instance;
            PlayerControllerB before = gnm.localPlayerController;
            NetworkManager.Singleton.StartHost();
            EngineHost.Frame();
            try
            {
                // With no local player, the RPC has no player to record the state under, so
                // _playerStates must stay empty.
                gnm.localPlayerController = null;
                var networker = New("DawnMoonNetworker").AddComponent<DawnMoonNetworker>();
                // This game has not received its player yet: its preload state is held...
                networker.PlayerSetBundleStateRpc(default, DawnMoonNetworker.BundleState.Loading);
                Assert.Empty(networker._playerStates);

                // ...and sent for it once it has.
                NetworkObject body = New("Joueur dawnbundlestate").AddComponent<NetworkObject>();
                // A spawned PlayerControllerB becomes the local player; one frame later the held
                // Loading state must be stored under it.
                var player = body.gameObject.AddComponent<PlayerControllerB>();
                body.Spawn();
                gnm.localPlayerController = player;
                EngineHost.Frame();
                Assert.Equal(DawnMoonNetworker.BundleState.Loading, networker._playerStates[player]);
            }
            finally
            {
                // The local player is restored so later facts see the fixture's own.
                gnm.localPlayerController = before;
                DestroyCreated();
                GameFixture.EndSession();
            }
        }

        [Fact]
        public void dawnsavemain()
        {
            // The file is deleted first so File.Exists below reflects this test's save alone.
            string file = Path.Combine(Application.persistentDataPath, "ContractLCSaveFile7");
            File.Delete(file);
            var container = new PersistentDataContainer(file);
            container.Set("fenetres", 1);
            try
            {
                // A mod saves from another thread: the values are read on the game's next frame, on
                // the game's thread, not while the game changes them.
                Task saving = null;
                // SaveAsync is started on a worker thread; Join waits only for the call to return
                // its task, not for the save to finish.
                var worker = new Thread(() => saving = container.SaveAsync());
                worker.Start();
                worker.Join();
                // After 200 ms with no frame run, the file must not exist yet: the write waits for
                // a game frame.
                Thread.Sleep(200);
                Assert.False(File.Exists(file));
                // Changed before any frame runs, so a file holding 2 shows the values were read on
                // that later frame.
                container.Set("fenetres", 2);
                // At most 200 frames, 10 ms apart, about two seconds, until the task completes.
                for (int i = 0; i < 200 && !saving.IsCompleted; i++)
                {
                    EngineHost.Frame();
                    Thread.Sleep(10);
                }
                Assert.True(saving.IsCompletedSuccessfully);
                Assert.Contains("\"fenetres\": 2", File.ReadAllText(file));
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void deadnav()
        {
            try
            {
                GameObject body = New("Monstre deadnav");
                body.AddComponent<NetworkObject>();
                var enemy = body.AddComponent<EnemyAI>();
                // creatureSFX and enemyType are filled in before KillEnemy runs on this bare
                // enemy.
                enemy.creatureSFX = body.AddComponent<AudioSource>();
                enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>();
                _created.Add(enemy.enemyType);
                var nav = new GameObject("Navigateur");
                nav.transform.SetParent(body.transform);
                // The navigator sits on a child of the enemy's body and starts searching; killing
                // the enemy must stop that search.
                var navigator = nav.AddComponent<SmartAgentNavigator>();
                navigator.StartSearchRoutine();
                enemy.KillEnemy();
                Assert.False(navigator.IsSearching);
            }
            finally { DestroyCreated(); }
        }
            /// <summary>
            /// Creates an Item asset with the given name and records it for cleanup.
            /// </summary>
            private Item NewItem(string name)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.itemName = name;
            _created.Add(item);
            return item;
        }

        [Fact]
        public void dawnkeys()
        {
            try
            {
                // A mod registers through LethalLib (loaded) a revolver and its scrap copy,
                // sharing a name, each with its own model.
                var round = New("StartOfRound").AddComponent<StartOfRound>();
                // The round's item list is a fresh asset, recorded for cleanup.
                round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
                _created.Add(round.allItemsList);
                // Both items share the name "Revolver dawnkeys" but have different spawn prefabs.
                Item first = NewItem("Revolver dawnkeys"), second = NewItem("Revolver dawnkeys");
                first.spawnPrefab = New("Revolver A");
                second.spawnPrefab = New("Revolver B");
                LethalLib.Modules.Items.RegisterScrap(first);
                LethalLib.Modules.Items.RegisterScrap(second);
                round.allItemsList.itemsList.AddRange(new[] { first, second });

                // Freezing the content assigns keys: the first gets
                // peldarex_tests:revolver_dawnkeys, the second the same with _2, and itemName is
                // left as it was.
                ItemRegistrationHandler.FreezeItemContent();
                // Each gets its own key, in the namespace of the mod that registered it, and keeps
                // its name.
                Assert.Equal("peldarex_tests:revolver_dawnkeys", ((DawnItemInfo)first.DawnInfo).Key.ToString());
                Assert.Equal("peldarex_tests:revolver_dawnkeys_2", ((DawnItemInfo)second.DawnInfo).Key.ToString());
                Assert.Equal("Revolver dawnkeys", second.itemName);
                // LunarConfig's name table: the shared name stays the original's.
                LunarCentral.InitItems();
                // The table key is the name lowercased without spaces ("revolverdawnkeys"); its
                // value is the first item's key with ':' turned into '_'.
                Assert.Equal("peldarex_tests_revolver_dawnkeys", LunarCentral.items["revolverdawnkeys"]);
            }
            finally
            {
                // Every registry touched is cleared or replaced so the two revolvers do not reach
                // later facts.
                LunarCentral.items.Clear();
                LethalLib.Modules.Items.scrapItems.Clear();
                LethalContent.Items = new Registry<DawnItemInfo>();
                DestroyCreated();
            }
        }

        [Fact]
        public void shopword()
        {
            try
            {
                // The shop already sells a revolver; Y4NGZ's revolver comes to the shop.
                var terminal = New("Terminal").AddComponent<Terminal>();
                // The terminal already knows the keyword "revolver".
                terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
                var taken = ScriptableObject.CreateInstance<TerminalKeyword>();
                taken.word = "revolver";
                terminal.terminalNodes.allKeywords = new[] { taken };
                Item revolver = NewItem("Revolver");
                revolver.DawnInfo = new DawnItemInfo(new NamespacedKey("y4ngz_upgrades", "revolver"), revolver) { ShopInfo = new DawnShopItemInfo { Cost = 150 } };
                _created.AddRange(new Object[] { terminal.terminalNodes, taken });

                // Registering must add a new keyword, "y4revolver", beside the taken word, and
                // leave the item's name unchanged.
                ItemRegistrationHandler.TryRegisterItemIntoShop(revolver);
                TerminalKeyword[] words = terminal.terminalNodes.allKeywords;
                // The keyword objects created by the registration are recorded for cleanup too.
                _created.AddRange(words);
                Assert.Equal(new[] { "revolver", "y4revolver" }, words.Select(k => k.word));
                Assert.Equal("Revolver", revolver.itemName);
            }
            finally { DestroyCreated(); }
        }
            [Fact]
        public void lllalreadyloaded()
        {
            string file = Path.Combine(Application.persistentDataPath, "y4ngz-movement-playeranimations.lethalbundle");
            AssetBundle.Provide(file);
            // Another mod opened the bundle first.
            AssetBundle held = AssetBundle.LoadFromFile(file);
            // The bundle is loaded here first, so it is already open when LethalLevelLoader's
            // request runs.
            try
            {
                var loader = New("AssetBundleLoader").AddComponent<LethalLevelLoader.AssetBundles.AssetBundleLoader>();
                var info = new LethalLevelLoader.AssetBundles.AssetBundleInfo(file);
                loader.AssetBundleInfos.Add(info);
                // Errors logged while the load coroutine runs for two frames are collected.
                List<string> seen = GameFixture.Messages(LogType.Error, () =>
                {
                    loader.StartCoroutine(info.LoadBundleRequest());
                    EngineHost.Frames(2);
                });
                // Not opened twice, and the entry leaves LethalLevelLoader's list.
                Assert.DoesNotContain(seen, m => m.Contains("already loaded"));
                Assert.DoesNotContain(info, loader.AssetBundleInfos);
            }
            finally
            {
                // The bundle this test holds is unloaded together with its assets.
                held.Unload(true);
                DestroyCreated();
            }
        }
            [Fact]
        public void interiors()
        {
            var level = ScriptableObject.CreateInstance<LethalLevelLoader.ExtendedLevel>();
            level.SelectableLevel = ScriptableObject.CreateInstance<SelectableLevel>();
            // The flows key their rarity by "Interiorsia", the planet name without its number.
            level.SelectableLevel.PlanetName = "85 Interiorsia";
            _created.AddRange(new Object[] { level, level.SelectableLevel });
            var flows = new List<LethalLevelLoader.ExtendedDungeonFlow>();
            // The Carnival (themed on its own moons) and three ordinary interiors, one asking for
            // most of the draws.
            foreach (var (name, rarity) in new[] { ("Carnival", 100), ("Castle", 250), ("Sewers", 100), ("Mines", 100) })
            {
                // Weights 100, 250, 100 and 100 sum to 550, so Castle's 250 asks for about 45 % of
                // the draws.
                var flow = ScriptableObject.CreateInstance<LethalLevelLoader.ExtendedDungeonFlow>();
                flow.DungeonName = name;
                flow.rarityByPlanet["Interiorsia"] = rarity;
                flows.Add(flow);
                _created.Add(flow);
            }
            // The flows are appended to the static list and removed from it in finally.
            LethalLevelLoader.PatchedContent.ExtendedDungeonFlows.AddRange(flows);
            try
            {
                var drawn = LethalLevelLoader.DungeonManager.GetValidExtendedDungeonFlows(level, false);
                int[] weights = drawn.Select(f => f.rarity).ToArray();
                // The Carnival, first in the list, must get weight 0 on this moon; each other
                // weight must be at least 1 and at most 35 % of the total plus 1.
                Assert.Equal(0, weights[0]);
                // None takes more than 35 % of the draws.
                Assert.All(weights.Skip(1), w => Assert.InRange(w, 1, 0.35 * weights.Sum() + 1));
            }
            finally
            {
                foreach (var flow in flows) LethalLevelLoader.PatchedContent.ExtendedDungeonFlows.Remove(flow);
                DestroyCreated();
            }
        }
            [Fact]
        public void secteurcharge()
        {
            // The stored sector goes into the game's current save file.
            string save = GameNetworkManager.Instance.currentSaveFileName;
            // The sector list and the current name are copied so finally can put them back.
            var sectors = new List<LethalConstellations.PluginCore.ClassMapper>(LethalConstellations.PluginCore.Collections.ConstellationStuff);
            string current = LethalConstellations.PluginCore.Collections.CurrentConstellation;
            var nebula = new LethalConstellations.PluginCore.ClassMapper { consName = "Nebula" };
            LethalConstellations.PluginCore.Collections.ConstellationStuff.Clear();
            LethalConstellations.PluginCore.Collections.ConstellationStuff.AddRange(new[] { new LethalConstellations.PluginCore.ClassMapper { consName = "Orion" }, nebula });
            // The current name is emptied so only the save can set it.
            LethalConstellations.PluginCore.Collections.CurrentConstellation = "";
            ES3.Save("LethalConstellations_Current", "Nebula", save);
            try
            {
                // The host loads a save made in the Nebula sector.
                LethalConstellations.PluginCore.SaveManager.InitCurrent();
                Assert.Equal("Nebula", LethalConstellations.PluginCore.Collections.CurrentConstellation);
                // Both the name and the matching ClassMapper instance must be taken from the save.
                Assert.Same(nebula, LethalConstellations.PluginCore.Collections.CurrentConstellationCM);
            }
            finally
            {
                // The saved key, the list, the name and the mapper are all restored in finally.
                ES3.DeleteKey("LethalConstellations_Current", save);
                LethalConstellations.PluginCore.Collections.ConstellationStuff.Clear();
                LethalConstellations.PluginCore.Collections.ConstellationStuff.AddRange(sectors);
                LethalConstellations.PluginCore.Collections.CurrentConstellation = current;
                LethalConstellations.PluginCore.Collections.CurrentConstellationCM = null;
            }
        }
            [Fact]
        public void remnantskeys()
        {
            // A unique temp path keeps this config file apart from any other.
            string path = Path.Combine(Path.GetTempPath(), "remnantskeys-" + Guid.NewGuid().ToString("N") + ".cfg");
            try
            {
                // The ship loads with an item whose name BepInEx refuses in a key.
                var file = new BepInEx.Configuration.ConfigFile(path, false);
                // The name holds straight double quotes and square brackets.
                Item item = NewItem("Boîte \"spéciale\" [rare]");
                var settings = new Remnants.Data.Config();
                settings.BindItemSettings(file, new[] { item });
                // The key must turn the straight quotes into typographic ones and the brackets
                // into parentheses, then end with " spawn weight".
                Assert.Equal("Boîte ”spéciale” (rare) spawn weight", settings.ItemSpawnWeights[item.itemName].Definition.Key);
            }
            finally
            {
                File.Delete(path);
                DestroyCreated();
            }
        }

        [Fact]
        public void remnantsnodes()
        {
            try
            {
                // An interior generated without AI nodes: Remnants lays nothing, the landing goes on.
                var round = New("RoundManager").AddComponent<RoundManager>();
                // With an empty node array, nothing may be spawned and no exception may stop the
                // call.
                round.insideAINodes = new GameObject[0];
                var spawner = New("Remnants").AddComponent<Remnants.Behaviours.SpawnRemnantItemsBehaviour>();
                var item = ScriptableObject.CreateInstance<Item>();
                item.spawnPrefab = New("RemnantItem");
                _created.Add(item);
                spawner.remnantItems = new[] { item };
                spawner.SpawnRemnantItems(round);
                Assert.Empty(spawner.spawned);
                // With nodes, Remnants lays its items at them.
                GameObject node = New("AINode");
                // A single node, far below; every item spawned must land exactly there.
                node.transform.position = new Vector3(4f, -60f, 2f);
                round.insideAINodes = new[] { node };
                spawner.SpawnRemnantItems(round);
                // Spawned items are recorded so DestroyCreated removes them too.
                _created.AddRange(spawner.spawned);
                // Exactly itemsToSpawn items must appear, all at that one node.
                Assert.Equal(spawner.itemsToSpawn, spawner.spawned.Count);
                Assert.All(spawner.spawned, s => Assert.Equal(node.transform.position, s.transform.position));
            }
            finally { DestroyCreated(); }
        }
            [Fact]
        public void wesleycampagne()
        {
            // The level info is forced locked, and its NumberlessName matches the planet name
            // without its number.
            var info = new WesleyMoonScripts.ScriptableObjects.WesleyLevelInfo { forceLock = true, NumberlessName = "Asteroid-13", sceneName = "Asteroid13Scene" };
            WesleyMoonScripts.ScriptableObjects.WesleyProgressionIntegration.AllLevels.Add(info);
            var level = ScriptableObject.CreateInstance<LethalLevelLoader.ExtendedLevel>();
            level.SelectableLevel = ScriptableObject.CreateInstance<SelectableLevel>();
            level.SelectableLevel.PlanetName = "57 Asteroid-13";
            _created.AddRange(new Object[] { level, level.SelectableLevel });
            // The level is added to LethalLevelLoader's static list and removed in finally.
            LethalLevelLoader.PatchedContent.ExtendedLevels.Add(level);
            // The sector lists Asteroid-13 among its moons and is made the current sector.
            var sector = new LethalConstellations.PluginCore.ClassMapper { consName = "Wesley", constelMoons = { "Asteroid-13" } };
            LethalConstellations.PluginCore.Collections.CurrentConstellationCM = sector;
            var tape = New("Cassette").AddComponent<WesleyMoonScripts.Components.LevelCassetteLoader>();
            tape.levelName = "Asteroid-13";
            try
            {
                // LethalConstellations opens its sector's moons: the one not found yet stays locked.
                LethalConstellations.PluginCore.LevelStuff.AdjustExtendedLevel("Asteroid-13", sector, true);
                // Before the tape, the route must be both locked and hidden, with the
                // not-yet-discovered text.
                Assert.True(level.IsRouteLocked && level.IsRouteHidden);
                Assert.Contains("has not been discovered yet", level.LockedRouteNodeText);

                // Its tape played: it stays open through the next adjustment.
                WesleyMoonScripts.Components.LevelCassetteLoader.LoadCassette(tape);
                // After the tape plays, a new adjustment must leave the route neither locked nor
                // hidden.
                LethalConstellations.PluginCore.LevelStuff.AdjustExtendedLevel("Asteroid-13", sector, true);
                Assert.False(level.IsRouteLocked || level.IsRouteHidden);
            }
            finally
            {
                // A relocking tape takes the moon out of the unlocked list.
                tape.unlockLevel = false;
                WesleyMoonScripts.Components.LevelCassetteLoader.LoadCassette(tape);
                // The level, the level info and the current sector are taken out of the static
                // state before the objects are destroyed.
                LethalLevelLoader.PatchedContent.ExtendedLevels.Remove(level);
                WesleyMoonScripts.ScriptableObjects.WesleyProgressionIntegration.AllLevels.Remove(info);
                LethalConstellations.PluginCore.Collections.CurrentConstellationCM = null;
                DestroyCreated();
            }
        }
    }
}
