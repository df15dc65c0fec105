using System.Collections.Generic;
using System.Linq;
using ButteRyBalance.Patches.Objects;
using LategameCompanyCruiserUpgrades.Upgrades.TierUpgrades;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace PeldaRex.Tests.Jobs
{
    // Jobs on PluginAvance's three early fixes (ButteRyBalance, EnemySoundFixes, Cruiser
    // Upgrades) and on ScienceBirdTweaks, LCBetterSaves, the UI scroll, LethalCasino(Tweaks),
    // ShoppingCart, TooManyEmotes, LethalError, LCCutscene and LethalPlaytime.
    [Collection("game")]
    public class EarlyTests : CreatingTest
    {
        private readonly GameFixture _game;
        public EarlyTests(GameFixture game) { _game = game; }

        // ButteRyBalance with Lategame Upgrades: the moon's maximum scrap count and the items'
        // maximum value come up again over a few seeds (before: never, bounds stayed exclusive);
        // the draws were fixed in ButteRyBalance's own transpiler, before it ran.
        [Fact]
        public void bryscrap()
        {
            var item = ScriptableObject.CreateInstance<Item>();
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            _created.Add(item);
            _created.Add(level);
            try
            {
                var start = New<StartOfRound>();
                item.itemName = "Ferraille de test";
                item.isScrap = true;
                item.minValue = 10;
                item.maxValue = 11;
                item.spawnPrefab = EngineHost.MakePrefab(New<GrabbableObject>().gameObject);
                item.spawnPrefab.GetComponent<GrabbableObject>().itemProperties = item;
                level.minScrap = 1;
                level.maxScrap = 2;
                level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = item, rarity = 50 });
                var round = New<RoundManager>();
                round.currentLevel = level;
                round.scrapValueMultiplier = 1f;
                var counts = new HashSet<int>();
                var values = new HashSet<int>();
                for (int seed = 0; seed < 30; seed++)
                {
                    start.randomMapSeed = seed;
                    round.SpawnScrapInLevel();
                    GrabbableObject[] spawned = Object.FindObjectsOfType<GrabbableObject>().Where(g => g.itemProperties == item).ToArray();
                    counts.Add(spawned.Length);
                    values.UnionWith(spawned.Select(g => g.scrapValue));
                    foreach (GrabbableObject g in spawned) Object.DestroyImmediate(g.gameObject);
                }

                Assert.Contains(2, counts);
                Assert.Contains(11, values);
                Assert.Contains("Avant les autres mods : ButteRyBalance chargé, recherche corrigée posée avant ses patchs.", _game.Log);
                Assert.Contains("ButteRyBalance : nombre d'objets maximum de nouveau atteignable (conflit avec Lategame Upgrades réglé, 3 tirages corrigés).", _game.Log);
            }
            finally
            {
                DestroyCreated();
            }
        }

        // The tulip snake's chuckle never draws the fifth clip, its wing flap (here a missing clip,
        // which Unity reports), fixed in EnemySoundFixes' own transpiler before it ran.
        [Fact]
        public void tulip()
        {
            var type = ScriptableObject.CreateInstance<EnemyType>();
            _created.Add(type);
            try
            {
                var clips = Enumerable.Range(0, 4).Select(i => AudioClip.Create("rire" + i, 44100, 1, 44100, false)).ToList();
                _created.AddRange(clips);
                type.audioClips = clips.Append(null).ToArray();
                var snake = New<FlowerSnakeEnemy>();
                snake.enemyType = type;
                snake.creatureVoice = snake.gameObject.AddComponent<AudioSource>();

                List<string> warnings = GameFixture.Messages(LogType.Warning, () =>
                {
                    for (int i = 0; i < 100; i++) snake.MakeChuckleClientRpc();
                });

                Assert.DoesNotContain("PlayOneShot was called with a null AudioClip.", warnings);
                Assert.Contains("Avant les autres mods : EnemySoundFixes chargé, recherche corrigée posée avant ses patchs.", _game.Log);
            }
            finally
            {
                DestroyCreated();
            }
        }

        // Cruiser Upgrades' Turbo Tank (+2) on ButteRyBalance's 4 turbos: 6 turbos and a gauge
        // over 6 (before: 4, the upgrade's call was not put in).
        [Fact]
        public void turbo()
        {
            int previous = TurboTank.additionalTurbos;
            TurboTank.additionalTurbos = 2;
            try
            {
                var cruiser = New<VehicleController>();
                for (int i = 0; i < 10; i++) cruiser.AddTurboBoost();
                Assert.Equal(VehicleControllerPatches.turboBoosts + 2, cruiser.turboBoosts);
                cruiser.turboBoosts = 3;
                cruiser.ReactToDamage();
                Assert.Equal(0.5f, cruiser.turboGauge);
                Assert.Contains("Avant les autres mods : LategameCompanyCruiserUpgrades chargé, recherche corrigée posée avant ses patchs.", _game.Log);
            }
            finally
            {
                TurboTank.additionalTurbos = previous;
                DestroyCreated();
            }
        }

        // ScienceBirdTweaks loaded whole despite its obsolete SelfSortingStorage compatibility:
        // its later patches are in place (before: its Awake stopped on "Null method").
        [Fact]
        public void sbtsss()
        {
            HarmonyLib.Patches patches = HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.Method(typeof(StartOfRound), "Start"));
            Assert.Contains(patches.Postfixes, p => p.owner == "ScienceBird.ScienceBirdTweaks");
            Assert.Contains("ScienceBirdTweaks : compatibilité SelfSortingStorage obsolète (ResetSmartCupboardIfAllDeads n'existe plus) sautée", _game.Log);
            Assert.DoesNotContain("Error loading [ScienceBirdTweaks", _game.Log);
        }

        // A second ship (after a return to the menu) gets the floodlight controller too (before:
        // only the first ship of the session).
        [Fact]
        public void sbfloodlight()
        {
            StartOfRound previous = StartOfRound.Instance;
            try
            {
                var first = New<StartOfRound>();
                EngineHost.Frame();
                Assert.NotNull(first.GetComponent<ScienceBirdTweaks.Scripts.ShipFloodlightController>());
                Object.DestroyImmediate(first.gameObject);

                var second = New<StartOfRound>();
                EngineHost.Frame();
                Assert.NotNull(second.GetComponent<ScienceBirdTweaks.Scripts.ShipFloodlightController>());
            }
            finally
            {
                DestroyCreated();
                StartOfRound.Instance = previous;
            }
        }

        // LCBetterSaves skips the pre-menu screen (before: NullReferenceException, no files panel)
        // and still fills the real host menu's files panel.
        [Fact]
        public void bettersaves()
        {
            try
            {
                List<string> errors = GameFixture.Messages(LogType.Exception, () =>
                {
                    New<MenuManager>();
                    EngineHost.Frame();
                });
                Assert.Empty(errors);

                var canvas = new GameObject("Canvas");
                _created.Add(canvas);
                Transform parent = canvas.transform;
                foreach (string name in new[] { "MenuContainer", "LobbyHostSettings", "FilesPanel" })
                {
                    var child = new GameObject(name);
                    child.transform.SetParent(parent);
                    parent = child.transform;
                }
                New<MenuManager>();
                EngineHost.Frame();
                Assert.Same(parent.gameObject, LCBetterSaves.Plugin.filesPanel);
                Assert.NotNull(parent.Find("BetterSavesList"));
            }
            finally
            {
                DestroyCreated();
            }
        }

        // A scroll view moves 0.3 per wheel notch once enabled (before: Unity's 1).
        [Fact]
        public void scroll()
        {
            try
            {
                var list = New<UnityEngine.UI.ScrollRect>();
                Assert.Equal(0.3f, list.scrollSensitivity);
            }
            finally
            {
                DestroyCreated();
            }
        }

        // The double down key skips a destroyed blackjack table (before: MissingReferenceException
        // on every press) and detaches it; the live table still doubles down.
        [Fact]
        public void casino()
        {
            try
            {
                var gone = New<LethalCasinoTweaks.Components.BlackjackDoubleDownFeature>();
                var live = New<LethalCasinoTweaks.Components.BlackjackDoubleDownFeature>();
                EngineHost.Frame();
                Object.DestroyImmediate(gone.gameObject);

                LethalCasinoTweaks.LethalCasinoTweaks.InputActions.DoubleDownKey.Perform();

                Assert.Equal(1, live.doubleDowns);
                Assert.Contains("LethalCasinoTweaks : touche « double down » détachée d'une table de blackjack disparue.", _game.Log);
            }
            finally
            {
                DestroyCreated();
            }
        }

        // A network item spawned by the host.
        private GrabbableObject Scrap(int value)
        {
            var scrap = New<GrabbableObject>();
            scrap.gameObject.AddComponent<Unity.Netcode.NetworkObject>().Spawn();
            scrap.scrapValue = value;
            return scrap;
        }

        // The casino ATM turns an item's whole value into chips (before: "Scrap is already worth").
        [Fact]
        public void casinoatm()
        {
            Unity.Netcode.NetworkManager.Singleton.StartHost();
            try
            {
                var atm = New<LethalCasino.Custom.AtmMachine>();
                GrabbableObject scrap = Scrap(60);
                atm.BuyChipsServerRpc(new Unity.Netcode.NetworkObjectReference(scrap.NetworkObject), 60);
                Assert.Equal(60, atm.chipsBought);
                Assert.Equal(0, scrap.scrapValue);
            }
            finally
            {
                Unity.Netcode.NetworkManager.Singleton.Shutdown();
                EngineHost.Frame();
                DestroyCreated();
            }
        }

        // A roulette bet shows on the HUD's loading text, totalled by bet type (before:
        // MissingFieldException loadingDarkenScreen on every bet).
        [Fact]
        public void roulettemise()
        {
            HUDManager previous = HUDManager.Instance;
            Unity.Netcode.NetworkManager.Singleton.StartHost();
            try
            {
                var hud = New<HUDManager>();
                hud.loadingText = hud.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
                hud.loadingText.enabled = false;
                var roulette = New<LethalCasino.Custom.Roulette>();
                roulette.PlaceBetClientRpc(new Unity.Netcode.NetworkObjectReference(Scrap(40).NetworkObject), "Red");
                roulette.PlaceBetClientRpc(new Unity.Netcode.NetworkObjectReference(Scrap(25).NetworkObject), "Red");
                Assert.True(hud.loadingText.enabled);
                Assert.Equal("Bet ■65 on Red\n", hud.loadingText.text);
            }
            finally
            {
                Unity.Netcode.NetworkManager.Singleton.Shutdown();
                EngineHost.Frame();
                DestroyCreated();
                HUDManager.Instance = previous;
            }
        }

        // While joining (no local player yet) the cart shows no deposit prompt (before:
        // NullReferenceException); once the player is there, it shows them as before.
        [Fact]
        public void cart()
        {
            var gnm = GameNetworkManager.Instance;
            GameNetcodeStuff.PlayerControllerB local = gnm.localPlayerController;
            try
            {
                var cartItem = New<ShoppingCart.Behaviour.ShoppingCartBehaviour>();
                gnm.localPlayerController = null;
                Assert.False(cartItem.ShowDepositPrompts());

                gnm.localPlayerController = New<GameNetcodeStuff.PlayerControllerB>();
                gnm.localPlayerController.currentlyHeldObjectServer = New<GrabbableObject>();
                Assert.True(cartItem.ShowDepositPrompts());
            }
            finally
            {
                gnm.localPlayerController = local;
                DestroyCreated();
            }
        }

        // A home screen rewritten by another mod gets the help sentence back, so TooManyEmotes'
        // tip finds its place (before: no tip).
        [Fact]
        public void emotestip()
        {
            var nodes = ScriptableObject.CreateInstance<TerminalNodesList>();
            var start = ScriptableObject.CreateInstance<TerminalNode>();
            _created.Add(nodes);
            _created.Add(start);
            try
            {
                start.name = "Start";
                start.displayText = "Bienvenue sur le terminal de la compagnie.\n\n";
                nodes.specialNodes.Add(start);
                New<Terminal>().terminalNodes = nodes;

                TooManyEmotes.Patches.TerminalPatcher.EditExistingTerminalNodes();

                Assert.Equal("Bienvenue sur le terminal de la compagnie.\n\n[TooManyEmotes]\nType \"Emotes\" for a list of emotes.\n\nType \"Help\" for a list of commands.\n\n", start.displayText);
            }
            finally
            {
                DestroyCreated();
            }
        }

        // A refused player gets the host's prefab list at once and is disconnected, even with an
        // entry whose object is absent (before: NullReferenceException, the routine died and the
        // player waited for the timeout).
        [Fact]
        public void lethalerrordiff()
        {
            Unity.Netcode.NetworkConfig config = Unity.Netcode.NetworkManager.Singleton.NetworkConfig;
            var target = New<Unity.Netcode.NetworkObject>();
            var entry = new Unity.Netcode.NetworkPrefab { Override = Unity.Netcode.NetworkPrefabOverride.Hash, SourceHashToOverride = 4242, OverridingTargetPrefab = target.gameObject };
            try
            {
                Unity.Netcode.NetworkManager host = Unity.Netcode.NetworkManager.Singleton;
                host.StartHost();
                ulong refused = Unity.Netcode.NetcodeHost.ConnectClient().LocalClientId;
                Assert.True(config.Prefabs.Add(entry));

                System.Collections.IEnumerator routine = LethalError.Patches.DelayedDisconnect(refused);
                while (routine.MoveNext()) { }

                Assert.Contains("(objet absent ou détruit)", LethalError.Patches.sentDiff);
                Assert.DoesNotContain(refused, host.ConnectedClientsIds);
            }
            finally
            {
                config.Prefabs.Remove(entry);
                config.ClearConfigHash();
                GameFixture.EndSession();
                DestroyCreated();
            }
        }

        // A cutscene whose camera point goes with the moon ends at once: sound back, cutscene
        // camera off, controls back (before: an error every frame and all stuck for its 2 min);
        // one still playing at a disconnect ends too.
        [Fact]
        public void cutsceneend()
        {
            IngamePlayerSettings previousSettings = IngamePlayerSettings.Instance;
            StartOfRound previousRound = StartOfRound.Instance;
            var asset = ScriptableObject.CreateInstance<InputActionAsset>();
            _created.Add(asset);
            try
            {
                InputAction move = asset.AddActionMap("Movement").AddAction("Move");
                move.Enable();
                var settings = New<IngamePlayerSettings>();
                settings.playerInput = settings.gameObject.AddComponent<PlayerInput>();
                settings.playerInput.actions = asset;
                var manager = New<LCCutscene.CutsceneManager>();
                var point = New<Transform>();

                manager.StartCoroutine(manager.DoCutscene(new LCCutscene.Cutscene(point, 120f)));
                EngineHost.Frame();
                Assert.False(move.enabled);
                Object.DestroyImmediate(point.gameObject);
                List<string> errors = GameFixture.Messages(LogType.Exception, () => EngineHost.Frames(2));

                Assert.Empty(errors);
                Assert.False(manager.cutscenePlaying);
                Assert.Equal(0f, manager.fadeVolume.weight);
                Assert.False(manager.CutsceneCamera.enabled);
                Assert.True(move.enabled);

                manager.StartCoroutine(manager.DoCutscene(new LCCutscene.Cutscene(New<Transform>(), 120f)));
                EngineHost.Frame();
                New<StartOfRound>().OnLocalDisconnect();
                Assert.False(manager.cutscenePlaying);
                Assert.True(move.enabled);
            }
            finally
            {
                DestroyCreated();
                IngamePlayerSettings.Instance = previousSettings;
                StartOfRound.Instance = previousRound;
            }
        }

        // A parentless object in a Miss Delight door is ignored (before: NullReferenceException on
        // every physics step); Miss Delight herself still unlocks it.
        [Fact]
        public void delightdoor()
        {
            try
            {
                var door = New<DoorLock>();
                door.isLocked = true;
                door.SendMessage("OnTriggerStay", New<BoxCollider>());
                Assert.True(door.isLocked);

                var delight = New<EnemyAI>();
                var body = New<BoxCollider>();
                body.transform.SetParent(delight.transform);
                door.SendMessage("OnTriggerStay", body);
                Assert.False(door.isLocked);
            }
            finally
            {
                DestroyCreated();
            }
        }
    }
}
