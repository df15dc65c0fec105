/*
 * Checks how paid sectors and moons, mod data registration, scene-load handlers and three items
 * met by a joining client behave once the game is running. Each test builds the fewest scene
 * objects or ScriptableObjects it needs and saves any static collection it replaces. It then
 * drives the real entry points (purchases, terminal pages, ResetSavedGameValues, Update,
 * LateUpdate) and checks both the resulting state and a line in the fixture's captured log. Every
 * test puts statics back, deletes its ES3 keys and destroys what it made in finally, because all
 * classes in the "game" collection share one process-wide game state and its singletons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Biodiversity.Items.DeveloperItems;
using CodeRebirth.src.Content.Items;
using GameNetcodeStuff;
using HarmonyLib;
using HeavyItemSCPs.SCP.SCP323;
using LethalConstellations.PluginCore;
using LethalLevelLoader;
using LethalModDataLib.Features;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;
using StoryLogs = global::CustomStoryLogs.CustomStoryLogs;

namespace PeldaRex.Tests.Jobs
{
    // Paid sectors and moons (LethalConstellations, LethalLevelLoader), LethalModDataLib, Remnants,
    // and items met by a joining player (Biodiversity, HeavyItemSCPs, CodeRebirth): each fix seen at
    // work on what the game or the mod does after the start.
    [Collection("game")]
    public class MoonsTests
    {
        /// <summary>
        /// xUnit supplies the "game" collection's fixture here, and tests in one collection never
        /// run in parallel, so the shared singletons below are touched by one test at a time.
        /// </summary>
        private readonly GameFixture _game;
        public MoonsTests(GameFixture game) { _game = game; }

        [Fact]
        public void sectors()
        {
            GameNetworkManager gnm = GameNetworkManager.Instance;
            // The only level in this StartOfRound is the start moon, whose name Alpha lists in
            // constelMoons.
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            var start = ScriptableObject.CreateInstance<SelectableLevel>();
            start.PlanetName = "41 Experimentation";
            round.levels = new[] { start };
            var home = new ClassMapper { consName = "Alpha", constelMoons = { "Experimentation" }, constelPosition = 0f };
            var paid = new ClassMapper { consName = "Beta", buyOnce = true, constelPosition = 3f };
            var far = new ClassMapper { consName = "Gamma", buyOnce = true, constelPosition = 5f };
            // The three LethalConstellations statics are kept here and put back in finally, since
            // later tests read the same collections.
            var stuff = Collections.ConstellationStuff;
            var otp = Collections.ConstellationsOTP;
            var current = Collections.CurrentConstellationCM;
            Collections.ConstellationStuff = new List<ClassMapper> { home, paid, far };
            Collections.ConstellationsOTP = new List<string>();
            // With Gamma current, the 0 prices checked below for Beta and Alpha can't come from
            // either being the sector the ship is already in.
            Collections.CurrentConstellationCM = far;
            try
            {
                // The host's crew buys Beta once: every later trip there is free, and so is the
                // start sector; an unpaid sector costs its distance.
                gnm.isHostingGame = true;
                // This runs while hosting, and the purchase is recorded in ConstellationsOTP,
                // which still holds Beta after the client reset below.
                paid.OneTimePurchase();
                Assert.Contains("Secteur « Beta » ajouté aux secteurs payés", _game.Log);
                Assert.Equal(0, LevelStuff.GetConstPrice(paid));
                Assert.Equal(0, LevelStuff.GetConstPrice(home));
                Collections.CurrentConstellationCM = home;
                // The expected prices are 100 times the gap in constelPosition from the current
                // sector. Alpha at 0 to Gamma at 5 gives 500, and after the reset, Beta at 3 gives
                // 300.
                Assert.Equal(500, LevelStuff.GetConstPrice(far));

                // Fired: a client leaves the list to the host; the host empties it, saves and
                // sends it, and Beta costs its distance again.
                gnm.isHostingGame = false;
                // A client's reset must leave the list untouched, so it still equals { "Beta" }.
                // Only the host's reset that follows may clear it.
                gnm.ResetSavedGameValues();
                Assert.Equal(new[] { "Beta" }, Collections.ConstellationsOTP);
                gnm.isHostingGame = true;
                gnm.ResetSavedGameValues();
                Assert.Empty(Collections.ConstellationsOTP);
                Assert.False(paid.oneTimePurchase);
                // ES3.Load without a default fails on a missing key, so this line also checks that
                // the host wrote the emptied list under SaveManager.UnlocksKey rather than
                // deleting it.
                Assert.Empty(ES3.Load<List<string>>(SaveManager.UnlocksKey, gnm.currentSaveFileName));
                Assert.Equal(300, LevelStuff.GetConstPrice(paid));
                Assert.Contains("Équipe virée : 1 secteur(s) payé(s) remis à zéro", _game.Log);
            }
            finally
            {
                // Deleting the key keeps the saved sector list out of later tests that use the
                // same save file name.
                ES3.DeleteKey(SaveManager.UnlocksKey, gnm.currentSaveFileName);
                gnm.isHostingGame = false;
                Collections.ConstellationStuff = stuff;
                Collections.ConstellationsOTP = otp;
                Collections.CurrentConstellationCM = current;
                // Nothing else frees these Unity objects between tests in the shared process, so
                // they are destroyed at once.
                Object.DestroyImmediate(start);
                Object.DestroyImmediate(round.gameObject);
            }
        }

        [Fact]
        public void moons()
        {
            // This is the ES3 key under which the host keeps the names of paid moons in the
            // current save file. Unlike the sector list, it is expected to be deleted, not
            // emptied, when the crew is fired.
            const string key = "PeldaRex_LunesPayees";
            GameNetworkManager gnm = GameNetworkManager.Instance;
            var created = new List<Object>();
            // Every ScriptableObject made through Make is added to created, so finally destroys
            // them all even when an assertion fails midway.
            T Make<T>() where T : ScriptableObject { var o = ScriptableObject.CreateInstance<T>(); created.Add(o); return o; }
            SelectableLevel Level(string name, int id) { var l = Make<SelectableLevel>(); l.PlanetName = name; l.levelID = id; return l; }
            ExtendedLevel Extended(SelectableLevel l, int price) { var e = Make<ExtendedLevel>(); e.SelectableLevel = l; e.RoutePrice = price; return e; }
            // The level IDs match the array positions in round.levels. Vow and March get
            // ExtendedLevel wrappers priced 300 and 400, and Experimentation gets none.
            var levels = new[] { Level("41 Experimentation", 0), Level("56 Vow", 1), Level("61 March", 2) };
            ExtendedLevel vow = Extended(levels[1], 300), march = Extended(levels[2], 400);
            // The terminal's "route vow" page, then its confirmation, which buys the trip.
            var route = Make<TerminalNode>();
            route.itemCost = 300;
            // buyRerouteToMoon is set to Vow's levelID 1, and with itemCost 300 this is the page
            // whose loading spends credits.
            route.buyRerouteToMoon = 1;
            var confirm = Make<TerminalNode>();
            confirm.itemCost = 300;
            // The keyword leads to confirm and confirm's option leads back to route, so code
            // walking allKeywords can reach both pages of the trip; both costs are checked below.
            confirm.terminalOptions = new[] { new CompatibleNoun { result = route } };
            var word = Make<TerminalKeyword>();
            word.word = "route";
            word.compatibleNouns = new[] { new CompatibleNoun { result = confirm } };
            var terminal = new GameObject("Terminal").AddComponent<Terminal>();
            terminal.terminalNodes = Make<TerminalNodesList>();
            terminal.terminalNodes.allKeywords = new[] { word };
            // Starting from 1000 credits, buying Vow at 300 must leave exactly 700.
            terminal.groupCredits = 1000;
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            round.levels = levels;
            // Vow and March are added to LethalLevelLoader's shared level list so lookups by moon
            // find them. finally removes them again.
            PatchedContent.ExtendedLevels.AddRange(new[] { vow, march });
            try
            {
                gnm.isHostingGame = true;
                // A real Netcode host and one connected client are needed so the purchase can
                // start on the client's side.
                NetworkManager.Singleton.StartHost();
                EngineHost.Frame();
                NetworkManager client = NetcodeHost.ConnectClient();

                // A client buys the trip to Vow: the host hears of it, saves it, and Vow is free
                // for the crew, in LethalLevelLoader's price and on the terminal's pages.
                using (NetcodeHost.ActAs(client))
                {
                    // The page is loaded while acting as the client, so both the spent credits and
                    // the paid-moon record come from a non-host purchase.
                    terminal.LoadNewNodeIfAffordable(route);
                }
                Assert.Equal(700, terminal.groupCredits);
                Assert.Contains("Lune « Vow » payée", _game.Log);
                Assert.Equal(new[] { "Vow" }, ES3.Load<string[]>(key, gnm.currentSaveFileName));
                // Only Vow drops to 0 while March keeps its 400, so the paid state applies per
                // moon, not to every route.
                Assert.Equal(new[] { 0, 0, 0, 400 }, new[] { vow.RoutePrice, route.itemCost, confirm.itemCost, march.RoutePrice });
                // Buying the same route again now costs 0, so the credits stay at 700.
                terminal.LoadNewNodeIfAffordable(route);
                Assert.Equal(700, terminal.groupCredits);

                // LethalConstellations prices the moons again from its settings: Vow stays free.
                MoonStuff.ConfigPrices["Vow"] = 300;
                // The configured 300 for Vow must not win: both the level's RoutePrice and
                // LethalConstellations' MoonPrices entry still read 0.
                MenuStuff.Init();
                Assert.Equal(0, vow.RoutePrice);
                Assert.Equal(0, Collections.MoonPrices[vow]);

                // The next session reads the host's save: still free.
                AccessTools.Method(typeof(StartOfRound), "Start").Invoke(round, null);
                Assert.Equal(0, vow.RoutePrice);

                // Fired: every price is back.
                gnm.ResetSavedGameValues();
                // One paid moon was saved, so the log reports a count of 1.
                Assert.Contains("Équipe virée : 1 lune(s) payée(s) remise(s) à zéro", _game.Log);
                Assert.False(ES3.KeyExists(key, gnm.currentSaveFileName));
                // All four prices go back to 300: Vow's route price, both terminal pages and the
                // price LethalConstellations keeps.
                Assert.Equal(new[] { 300, 300, 300, 300 }, new[] { vow.RoutePrice, route.itemCost, confirm.itemCost, Collections.MoonPrices[vow] });
            }
            finally
            {
                // Leaving the session drops the list and puts back every price.
                gnm.isHostingGame = false;
                // Clearing isDisconnecting on both sides of Disconnect leaves the flag false for
                // later tests, whatever Disconnect sets it to.
                gnm.isDisconnecting = false;
                gnm.Disconnect();
                gnm.isDisconnecting = false;
                // GameFixture.EndSession closes the host and client opened at the top of the test.
                GameFixture.EndSession();
                ES3.DeleteKey(key, gnm.currentSaveFileName);
                ES3.DeleteKey(SaveManager.UnlocksKey, gnm.currentSaveFileName);
                // The test's Vow entries come out of the shared dictionaries and level list, so
                // later tests start without them.
                MoonStuff.ConfigPrices.Remove("Vow");
                Collections.MoonPrices.Remove(vow);
                PatchedContent.ExtendedLevels.Remove(vow);
                PatchedContent.ExtendedLevels.Remove(march);
                Object.DestroyImmediate(terminal.gameObject);
                Object.DestroyImmediate(round.gameObject);
                foreach (Object o in created) Object.DestroyImmediate(o);
            }
        }

        [Fact]
        public void moddata()
        {
            // A plugin BepInEx lists without instance (its load failed): LethalModDataLib still
            // registers, then deregisters, the data of the others (CustomStoryLogs' unlocked logs).
            var broken = new PluginInfo { Metadata = new BepInPlugin("moons.tests.broken", "MoonsBroken", "1.0.0") };
            // The expected ModDataValues key joins the owning plugin's name, the full type name
            // and the field name with dots.
            string field = "CustomStoryLogs." + typeof(StoryLogs).FullName + "." + nameof(StoryLogs.unlockedLogs);
            // Deregistering first means the registration below starts from an empty state, so its
            // result is the one asserted.
            ModDataAttributeCollector.DeRegisterModDataAttributes();
            // This PluginInfo has only Metadata and no Instance, which is what BepInEx lists for a
            // plugin whose load failed.
            Chainloader.PluginInfos[broken.Metadata.GUID] = broken;
            try
            {
                ModDataAttributeCollector.RegisterModDataAttributes();
                Assert.Contains(field, ModDataHandler.ModDataValues.Keys);
                ModDataAttributeCollector.DeRegisterModDataAttributes();
                Assert.DoesNotContain(field, ModDataHandler.ModDataValues.Keys);
            }
            finally
            {
                // The fake entry is removed before registering again, so later tests see the
                // normal registered data.
                Chainloader.PluginInfos.Remove(broken.Metadata.GUID);
                ModDataAttributeCollector.RegisterModDataAttributes();
            }
        }

        [Fact]
        public void remnants()
        {
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            var tie = ScriptableObject.CreateInstance<Item>();
            tie.itemName = "Dad's tie";
            // This is the only item in allItemsList, so the ArgumentException in the log can only
            // come from this item's name.
            round.allItemsList.itemsList.Add(tie);
            bool later = false;
            // This handler is added after the mods' handlers, so later turns true only if
            // sceneLoaded keeps delivering past the handler that throws.
            Action<Scene, LoadSceneMode> next = (scene, mode) => later = true;
            SceneManager.sceneLoaded += next;
            Scene ship = default;
            try
            {
                // The ship's scene loads: Remnants fails on the item's name, the mods after it
                // still get the event.
                ship = SceneManager.LoadScene("SampleSceneRelay", LoadSceneMode.Additive);
                Assert.True(later);
                Assert.Contains("Remnants : erreur au chargement de la scène rattrapée (ArgumentException", _game.Log);
            }
            finally
            {
                SceneManager.sceneLoaded -= next;
                // ship stays default if LoadScene throws, so IsValid guards the unload.
                if (ship.IsValid()) SceneManager.UnloadSceneAsync(ship);
                Object.DestroyImmediate(tie);
                Object.DestroyImmediate(round.allItemsList);
                Object.DestroyImmediate(round.gameObject);
            }
        }

        [Fact]
        public void duckjoin()
        {
            NetworkManager.Singleton.StartHost();
            NetworkManager client = NetcodeHost.ConnectClient();
            var duck = new GameObject("RubberDuck").AddComponent<RubberDuckBehaviour>();
            try
            {
                // The host loads the saved colour; a joining client loading the ship's items keeps
                // the host's colour, without error.
                duck.LoadItemSaveData(3);
                // Acting as the client, save value 5 must be ignored, and _variantIndex must keep
                // the host's 3.
                using (NetcodeHost.ActAs(client))
                {
                    duck.LoadItemSaveData(5);
                }
                Assert.Equal(3, duck._variantIndex.Value);
                Assert.Contains("couleur du canard en caoutchouc laissée à l'hôte", _game.Log);
            }
            finally
            {
                Object.DestroyImmediate(duck.gameObject);
                // EndSession stops the host and client started at the top of the test.
                GameFixture.EndSession();
            }
        }

        [Fact]
        public void scp323join()
        {
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            var scp = new GameObject("SCP-323").AddComponent<SCP323Behavior>();
            var player = new GameObject("Player").AddComponent<PlayerControllerB>();
            // The SCP stays at the origin and the player sits 4 units along z, so the linked
            // distance must come out as 4.
            player.transform.position = new Vector3(0f, 0f, 4f);
            try
            {
                // Joining: no local player yet, the SCP's part waits without error.
                scp.Update();
                // Infinity rather than any real distance shows that Update measured nothing while
                // there was no local player.
                Assert.Equal(float.PositiveInfinity, scp.distanceToLocalPlayer);
                Assert.Contains("SCP-323 attend que le joueur soit relié", _game.Log);
                // Linked to its player: the SCP's part runs.
                player.ConnectClientToPlayerObject();
                // ConnectClientToPlayerObject makes this player the local one, which finally
                // undoes by clearing localPlayerController.
                scp.Update();
                Assert.Equal(4f, scp.distanceToLocalPlayer, 3);
            }
            finally
            {
                // Without this, GameNetworkManager would keep pointing at a destroyed player in
                // later tests.
                GameNetworkManager.Instance.localPlayerController = null;
                Object.DestroyImmediate(player.gameObject);
                Object.DestroyImmediate(scp.gameObject);
                Object.DestroyImmediate(round.gameObject);
            }
        }

        [Fact]
        public void mistressjoin()
        {
            var plushie = new GameObject("MistressPlushie").AddComponent<MistressPlushie>();
            var player = new GameObject("Player").AddComponent<PlayerControllerB>();
            player.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
            // The camera is 5 units along +x from the plushie at the origin, so turning toward it
            // gives forward equal to Vector3.right.
            player.gameplayCamera.transform.position = new Vector3(5f, 0f, 0f);
            try
            {
                // Joining: no local player yet, the plushie waits without error.
                plushie.LateUpdate();
                // An identity rotation shows that the plushie was not turned while no player was
                // linked.
                Assert.Equal(Quaternion.identity, plushie.transform.rotation);
                Assert.Contains("la peluche Mistress attend que le joueur soit relié", _game.Log);
                // Linked to its player: the plushie turns to the camera.
                player.ConnectClientToPlayerObject();
                plushie.LateUpdate();
                // The 0.001 tolerance allows for float rounding in the computed look rotation.
                Assert.True(Vector3.Distance(Vector3.right, plushie.transform.forward) < 0.001f);
            }
            finally
            {
                // The local player is cleared before the objects are destroyed, for the same
                // reason as in scp323join.
                GameNetworkManager.Instance.localPlayerController = null;
                Object.DestroyImmediate(player.gameplayCamera.gameObject);
                Object.DestroyImmediate(player.gameObject);
                Object.DestroyImmediate(plushie.gameObject);
            }
        }
    }
}
