using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dawn;
using Dawn.Internal;
using Dawn.Utils;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PeldaRex.Tests.Jobs
{
    // DawnLib: the ship's items in its save, moon prices at the terminal, the travel screen's
    // nameplates, player references and the save files of a joined player, each fix seen at work
    // on what DawnLib or the game does after the start.
    [Collection("game")]
    public class DawnTests
    {
        private const string DawnItemsKey = "DawnLib_ShipItems";
        private readonly GameFixture _game;
        public DawnTests(GameFixture game) { _game = game; }

        // A network prefab carrying an item of the given kind.
        private static GameObject ItemPrefab(string name, Item item, List<Object> created)
        {
            var go = new GameObject(name);
            go.AddComponent<NetworkObject>();
            go.AddComponent<GrabbableObject>().itemProperties = item;
            EngineHost.MakePrefab(go);
            created.Add(go);
            return go;
        }

        private static Item MakeItem(string name, List<Object> created)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.itemName = name;
            created.Add(item);
            return item;
        }

        // An item lying in the ship.
        private static GrabbableObject InShip(GameObject prefab, Vector3 position, List<Object> created)
        {
            var g = Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<GrabbableObject>();
            g.isInShipRoom = true;
            created.Add(g.gameObject);
            return g;
        }

        private static void StopHost()
        {
            NetworkManager.Singleton.Shutdown();
            EngineHost.Frame();
        }

        [Fact]
        public void dawnitems()
        {
            const string apart = "PeldaRex_ObjetsHorsDawnLib";
            GameNetworkManager gnm = GameNetworkManager.Instance;
            string save = gnm.currentSaveFileName;
            var created = new List<Object>();
            // A game Item DawnLib registered, a mod's copy of it (same prefab, no DawnLib info) and
            // an item DawnLib never registered.
            Item vase = MakeItem("Vase dawnitems", created);
            Item copy = MakeItem("Vase dawnitems (copie)", created);
            Item toy = MakeItem("Jouet dawnitems", created);
            vase.DawnInfo = new DawnItemInfo(new NamespacedKey("lethal_company", "vase_dawnitems"), vase);
            vase.spawnPrefab = copy.spawnPrefab = ItemPrefab("Vase", vase, created);
            toy.spawnPrefab = ItemPrefab("Jouet", toy, created);
            NetworkManager.Singleton.StartHost();
            EngineHost.Frame();
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            created.Add(round.gameObject);
            round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            created.Add(round.allItemsList);
            round.allItemsList.itemsList.AddRange(new[] { vase, copy, toy });
            try
            {
                GrabbableObject copied = InShip(vase.spawnPrefab, Vector3.zero, created);
                copied.itemProperties = copy;
                GrabbableObject kept = InShip(toy.spawnPrefab, new Vector3(1f, 2f, 3f), created);
                copied.NetworkObject.Spawn();
                kept.NetworkObject.Spawn();

                // The host saves: DawnLib saves the copy as its original, and the unknown item is
                // kept apart instead of stopping DawnLib's save.
                ItemSaveDataHandler.SaveAllItems();
                Assert.Same(vase.DawnInfo, copy.DawnInfo);
                Assert.Single(ES3.Load<string[]>(DawnItemsKey, save));
                Assert.StartsWith("Jouet dawnitems|", Assert.Single(ES3.Load<string[]>(apart, save)));
                Assert.False(kept.NetworkObject.IsSceneObject);

                // The next session loads: the item kept apart is back in the ship.
                Object.DestroyImmediate(copied.gameObject);
                Object.DestroyImmediate(kept.gameObject);
                ItemSaveDataHandler.LoadSavedItems();
                GrabbableObject back = Object.FindObjectsOfType<GrabbableObject>().Single(g => g.itemProperties == toy);
                created.Add(back.gameObject);
                Assert.True(back.isInShipRoom && back.NetworkObject.IsSpawned);
                Assert.Equal(3f, back.transform.position.z);
                Assert.Contains("Chargement : 1 objet(s) sans info DawnLib recréé(s).", _game.Log);

                // Fired: the list kept apart goes with the rest of the save.
                gnm.isHostingGame = true;
                gnm.ResetSavedGameValues();
                Assert.False(ES3.KeyExists(apart, save));
            }
            finally
            {
                gnm.isHostingGame = false;
                foreach (GrabbableObject g in Object.FindObjectsOfType<GrabbableObject>().Where(g => g.itemProperties == vase || g.itemProperties == copy))
                    created.Add(g.gameObject);
                foreach (Object o in created) Object.DestroyImmediate(o);
                ES3.DeleteKey(apart, save);
                ES3.DeleteKey(DawnItemsKey, save);
                StopHost();
            }
        }

        [Fact]
        public void moonsdawn()
        {
            const string key = "PeldaRex_LunesPayees";
            GameNetworkManager gnm = GameNetworkManager.Instance;
            var created = new List<Object>();
            DawnMoonInfo Moon(string name, int price)
            {
                var level = ScriptableObject.CreateInstance<SelectableLevel>();
                level.PlanetName = name;
                var route = ScriptableObject.CreateInstance<TerminalNode>();
                var receipt = ScriptableObject.CreateInstance<TerminalNode>();
                created.AddRange(new Object[] { level, route, receipt });
                return new DawnMoonInfo { Level = level, RouteNode = route, ReceiptNode = receipt, RoutePrice = price };
            }
            DawnMoonInfo vow = Moon("56 Vow", 300), march = Moon("61 March", 400);
            // The host's save: Vow was paid for once.
            ES3.Save(key, new[] { "Vow" }, gnm.currentSaveFileName);
            NetworkManager.Singleton.StartHost();
            EngineHost.Frame();
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            created.Add(round.gameObject);
            try
            {
                EngineHost.Frame();

                // DawnLib writes its prices on the terminal's pages: Vow stays free, March costs.
                MoonRegistrationHandler.UpdateMoonPrice(vow);
                MoonRegistrationHandler.UpdateMoonPrice(march);
                Assert.Equal(new[] { 0, 0, 400, 400 }, new[] { vow.RouteNode.itemCost, vow.ReceiptNode.itemCost, march.RouteNode.itemCost, march.ReceiptNode.itemCost });
                Assert.Contains("Lunes payées une seule fois : DawnLib remettait Vow à 300 $ avant une page du terminal", _game.Log);
            }
            finally
            {
                // Leaving the session drops the list of paid moons.
                gnm.isDisconnecting = false;
                gnm.Disconnect();
                gnm.isDisconnecting = false;
                GameFixture.EndSession();
                ES3.DeleteKey(key, gnm.currentSaveFileName);
                foreach (Object o in created) Object.DestroyImmediate(o);
            }
        }

        [Fact]
        public void dawnplate()
        {
            GameNetworkManager gnm = GameNetworkManager.Instance;
            var plate = new GameObject("TravelNameplate").AddComponent<TravelNameplate>();
            try
            {
                // LAN game, then a player not identified yet: the name only, no failed request.
                gnm.disableSteam = true;
                plate.SetPlayer("Alice", 76561198000000001UL);
                Assert.Equal("Alice", plate.playerName);
                Assert.Null(plate.avatarRequest);
                Assert.Contains("DawnLib : étiquette de l'écran de trajet sans avatar (partie sans Steam)", _game.Log);
                gnm.disableSteam = false;
                plate.SetPlayer("Bob", 0);
                Assert.Equal("Bob", plate.playerName);
                Assert.Null(plate.avatarRequest);

                // With Steam, an identified player's avatar is still asked for.
                plate.SetPlayer("Carol", 76561198000000002UL);
                Assert.True(plate.avatarRequest.IsCompletedSuccessfully);
            }
            finally
            {
                gnm.disableSteam = false;
                Object.DestroyImmediate(plate.gameObject);
            }
        }

        [Fact]
        public void dawnvehiclesave()
        {
            var created = new List<Object>();
            Item manualItem = MakeItem("Manuel dawnvehiclesave", created);
            GameObject manualPrefab = ItemPrefab("CruiserManual", manualItem, created);
            var terminal = new GameObject("Terminal").AddComponent<Terminal>();
            created.Add(terminal.gameObject);
            terminal.buyableVehicles = new[] { new BuyableVehicle { secondaryPrefab = manualPrefab } };
            GrabbableObject manual = InShip(manualPrefab, Vector3.zero, created);
            try
            {
                // DawnLib saves the ship: the Cruiser's manual stays out of it, as in the game.
                ItemSaveDataHandler.SaveAllItems();
                Assert.Empty(ES3.Load<string[]>(DawnItemsKey, GameNetworkManager.Instance.currentSaveFileName));
                Assert.Null(manual.NetworkObject.IsSceneObject);
                Assert.Contains("Sauvegarde DawnLib : 1 objet(s) livré(s) avec un véhicule (manuel du Cruiser) laissé(s) hors de la sauvegarde", _game.Log);
            }
            finally
            {
                ES3.DeleteKey(DawnItemsKey, GameNetworkManager.Instance.currentSaveFileName);
                foreach (Object o in created) Object.DestroyImmediate(o);
            }
        }

        [Fact]
        public void dawnref()
        {
            // CodeRebirth spawns a SnailCat without owner: "no player" gives no player.
            PlayerControllerB none = default(PlayerControllerReference);
            Assert.Null(none);
            Assert.Contains("DawnLib : référence « aucun joueur » convertie en null au lieu d'une erreur", _game.Log);

            // A reference to a player who is gone still fails.
            NetworkManager.Singleton.StartHost();
            EngineHost.Frame();
            var go = new GameObject("Player");
            try
            {
                go.AddComponent<NetworkObject>();
                var player = go.AddComponent<PlayerControllerB>();
                player.NetworkObject.Spawn();
                PlayerControllerReference reference = player;
                Assert.Same(player, (PlayerControllerB)reference);
                player.NetworkObject.Despawn(false);
                Assert.Throws<InvalidOperationException>(() => (PlayerControllerB)reference);
            }
            finally
            {
                Object.DestroyImmediate(go);
                StopHost();
            }
        }

        [Fact]
        public void dawnclientsave()
        {
            const string before = "{\"fenetres\": 3}";
            string file = Path.Combine(Application.persistentDataPath, "ContractLCSaveFile1");
            File.WriteAllText(file, before);
            // ShipWindows stores the windows of the game it is in.
            var container = new PersistentDataContainer(file);
            container.Set("fenetres", 0);
            NetworkManager.Singleton.StartHost();
            EngineHost.Frame();
            try
            {
                // A player who joined: his own save file stays as it was.
                NetworkManager client = NetcodeHost.ConnectClient();
                using (NetcodeHost.ActAs(client))
                {
                    Assert.True(container.SaveAsync().IsCompletedSuccessfully);
                }
                Assert.Equal(before, File.ReadAllText(file));
                Assert.Contains("Sauvegarde DawnLib : écriture dans « ContractLCSaveFile1 » bloquée chez un joueur qui a rejoint la partie", _game.Log);

                // The host writes its own save.
                Task saving = container.SaveAsync();
                for (int i = 0; i < 200 && !saving.IsCompleted; i++)
                {
                    EngineHost.Frame();
                    Thread.Sleep(10);
                }
                Assert.True(saving.IsCompletedSuccessfully);
                Assert.NotEqual(before, File.ReadAllText(file));
            }
            finally
            {
                GameFixture.EndSession();
                File.Delete(file);
            }
        }
    }
}
