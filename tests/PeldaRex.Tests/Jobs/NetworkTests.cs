using System;
using System.IO;
using BepInEx;
using LethalNetworkAPI;
using LethalNetworkAPI.Internal;
using LobbyControl.Patches;
using NeedyCats;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Xunit;
using Y4NGZCompany;
using Object = UnityEngine.Object;

namespace PeldaRex.Tests
{
    // The plugin's networked jobs: host and players are peers of this one process (NetcodeHost);
    // the host is the menu's NetworkManager.
    [Collection("game")]
    public class NetworkTests
    {
        private readonly GameFixture _game;
        public NetworkTests(GameFixture game) { _game = game; }

        private static string ReseauPath => Path.Combine(Paths.BepInExRootPath, "PeldaRex-reseau.log");
        private static string Reseau() => File.Exists(ReseauPath) ? GameFixture.ReadShared(ReseauPath) : "";
        private static string Since(string text, int from) => text.Length > from ? text.Substring(from) : "";

        private static GameObject NetObject(string name) => new GameObject(name).AddComponent<NetworkObject>().gameObject;

        private static void Unregister(params GameObject[] prefabs)
        {
            NetworkConfig config = NetworkManager.Singleton.NetworkConfig;
            foreach (GameObject prefab in prefabs)
            {
                config.Prefabs.Remove(prefab);
                Object.Destroy(prefab);
            }
            config.ClearConfigHash();
        }

        // Host: an object whose prefab nobody registered is not sent to players (they can't create
        // it), and one whose prefab a mod registered during the session only to the players who
        // were there then. The menu's prefab list was written at the start.
        [Fact]
        public void netdiag()
        {
            Assert.Contains("modèles réseau connus au menu", GameFixture.ReadShared(Path.Combine(Paths.BepInExRootPath, "PeldaRex-prefabs.txt")));
            GameObject prefab = EngineHost.MakePrefab(NetObject("PeldaRex.Tests.AjoutTardif"));
            GameObject unknown = null, late = null;
            int from = Reseau().Length;
            try
            {
                NetworkManager host = GameFixture.StartHost();
                NetworkManager before = NetcodeHost.ConnectClient();
                // This player's game never registers the prefab: it joins after the host's mod did.
                NetworkManager after = NetcodeHost.CreateClient();
                host.NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
                after.StartClient();
                Assert.True(after.IsConnectedClient);

                unknown = NetObject("PeldaRex.Tests.Inconnu");
                unknown.GetComponent<NetworkObject>().Spawn();
                late = Object.Instantiate(prefab);
                late.GetComponent<NetworkObject>().Spawn();

                Assert.DoesNotContain(before.LocalClientId, unknown.GetComponent<NetworkObject>().Observers);
                Assert.Contains(before.LocalClientId, late.GetComponent<NetworkObject>().Observers);
                Assert.DoesNotContain(after.LocalClientId, late.GetComponent<NetworkObject>().Observers);
                string reseau = Since(Reseau(), from);
                Assert.Contains("Objet au modèle non déclaré : PeldaRex.Tests.Inconnu", reseau);
                Assert.Contains("Modèle réseau ajouté PENDANT la partie (hôte, menu) : PeldaRex.Tests.AjoutTardif", reseau);
            }
            finally
            {
                GameFixture.EndSession();
                if (unknown != null) Object.Destroy(unknown);
                if (late != null) Object.Destroy(late);
                Unregister(prefab);
            }
        }

        // A mod's object whose data the joining player's copy of the mod reads differently (one
        // more value than the host's copy writes).
        private sealed class DriftingData : NetworkBehaviour
        {
            protected override void OnSynchronize<T>(ref BufferSerializer<T> serializer)
            {
                int state = 1;
                serializer.SerializeValue(ref state);
                if (serializer.IsReader)
                {
                    int addedInOtherVersion = 0;
                    serializer.SerializeValue(ref addedInOtherVersion);
                }
            }
        }

        private sealed class SyncedNumber : NetworkBehaviour
        {
            public int Number;
            protected override void OnSynchronize<T>(ref BufferSerializer<T> serializer) => serializer.SerializeValue(ref Number);
        }

        // Joining player: after the object whose data mismatch, the next object still arrives
        // with its own data, and the culprit is named.
        [Fact]
        public void syncguard()
        {
            GameObject drifting = NetObject("PeldaRex.Tests.Derive");
            drifting.AddComponent<DriftingData>();
            GameObject numbered = NetObject("PeldaRex.Tests.Nombre");
            numbered.AddComponent<SyncedNumber>();
            EngineHost.MakePrefab(drifting);
            EngineHost.MakePrefab(numbered);
            NetworkConfig config = NetworkManager.Singleton.NetworkConfig;
            config.Prefabs.Add(new NetworkPrefab { Prefab = drifting });
            config.Prefabs.Add(new NetworkPrefab { Prefab = numbered });
            int from = _game.Log.Length;
            try
            {
                GameFixture.StartHost();
                var first = Object.Instantiate(drifting).GetComponent<NetworkObject>();
                first.Spawn();
                var second = Object.Instantiate(numbered).GetComponent<NetworkObject>();
                second.GetComponent<SyncedNumber>().Number = 42;
                second.Spawn();

                NetworkManager client = NetcodeHost.ConnectClient();
                NetcodeHost.SynchronizeClient(client);

                Assert.True(client.SpawnManager.SpawnedObjects.TryGetValue(second.NetworkObjectId, out NetworkObject copy));
                Assert.NotSame(second, copy);
                Assert.Equal(42, copy.GetComponent<SyncedNumber>().Number);
                string log = Since(_game.Log, from);
                Assert.Contains("Synchro réparée [objet n° " + first.NetworkObjectId + "] « PeldaRex.Tests.Derive", log);
                Assert.Contains(" objets reçus, 1 recalé(s).", log);
            }
            finally
            {
                GameFixture.EndSession();
                Unregister(drifting, numbered);
            }
        }

        // The fixture's settings file asks for 45 s: the host's transport gets it. Off by default
        // (0), the transport keeps the game's 30 s.
        [Fact]
        public void lantimeout()
        {
            var transport = (UnityTransport)NetworkManager.Singleton.NetworkConfig.NetworkTransport;
            try
            {
                GameFixture.StartHost();
                Assert.Equal(45000, transport.DisconnectTimeoutMS);
                Assert.Contains("Mode LAN : délai avant déconnexion d'un joueur muet porté de 30 s à 45 s.", _game.Log);
            }
            finally
            {
                GameFixture.EndSession();
                transport.DisconnectTimeoutMS = 30000;
            }
            // Left at its default (0), the game keeps its own timeout.
            string output = GameFixture.RunGame(root => { });
            Assert.Contains("Délai de déconnexion en LAN (0 s) : désactivé dans la config.", output);
        }

        // A joining player's game sends the host its arrival and the errors it meets; the host
        // writes them in PeldaRex-reseau.log.
        [Fact]
        public void reports()
        {
            int from = Reseau().Length;
            try
            {
                GameFixture.StartHost();
                EngineHost.Frame();
                NetworkManager client = NetcodeHost.ConnectClient();
                using (NetcodeHost.ActAs(client))
                {
                    EngineHost.Frame();
                    Debug.LogError("PeldaRex.Tests : un mod plante pendant l'arrivée du joueur");
                    EngineHost.Frame();
                }
                EngineHost.Frame();
                string reseau = Since(Reseau(), from);
                Assert.Contains("(n° " + client.LocalClientId + ")] arrive : Player | PeldaRex 1.3.0 | mods : ", reseau);
                Assert.Contains("erreur : ", reseau);
                Assert.Contains("PeldaRex.Tests : un mod plante pendant l'arrivée du joueur", reseau);
            }
            finally
            {
                GameFixture.EndSession();
            }
        }

        // Host: LobbyControl drops a joining player in the transport only; Netcode is then made to
        // disconnect that player (no ghost), and LobbyControl is named.
        [Fact]
        public void ghosts()
        {
            int from = _game.Log.Length;
            try
            {
                NetworkManager host = GameFixture.StartHost();
                NetworkManager client = NetcodeHost.ConnectClient();
                ulong id = client.LocalClientId;
                JoinTimeout.DropTimedOutClient(id);
                Assert.False(client.IsConnectedClient);
                EngineHost.Frames(2);
                Assert.DoesNotContain(id, host.ConnectedClientsIds);
                Assert.Contains("le joueur n° " + id + " avait été coupé directement dans le transport par LobbyControl", Since(_game.Log, from));
            }
            finally
            {
                GameFixture.EndSession();
            }
        }

        // LethalNetworkAPI 3.4: a variable created mid-session on the host (a Masked spawning) can
        // be written; on a joining player, the host's state for a variable not created yet is kept
        // for its creation (no KeyNotFound), and one created during the join without any word
        // from the host is connected once the join has settled.
        [Fact]
        public void lnalate()
        {
            string tag = Guid.NewGuid().ToString("N");
            LNetworkVariable<int> masked = null, announced = null, unsignalled = null;
            int from = _game.Log.Length;
            try
            {
                GameFixture.StartHost();
                masked = new LNetworkVariable<int>("masked.host." + tag);
                masked.Value = 3;
                Assert.Equal(3, masked.Value);
                // The host sends its change. (Host and player share this process and the
                // variable objects: sent now, the change is not seen again from the player's side.)
                EngineHost.Frame();

                NetworkManager client = NetcodeHost.ConnectClient();
                // The host's Masked exists, the player's has not spawned yet.
                UnnamedMessageHandler.Instance.SendMessage(client.LocalClientId, "masked.join." + tag, EMessageType.Initialize, null);
                using (NetcodeHost.ActAs(client))
                {
                    announced = new LNetworkVariable<int>("masked.join." + tag, 0, LNetworkVariableWritePerms.Everyone);
                    unsignalled = new LNetworkVariable<int>("masked.quiet." + tag, 0, LNetworkVariableWritePerms.Everyone);
                    EngineHost.RunFor(3f);
                    announced.Value = 5;
                    unsignalled.Value = 7;
                }
                Assert.Equal(5, announced.Value);
                Assert.Equal(7, unsignalled.Value);
                string log = Since(_game.Log, from);
                Assert.DoesNotContain("KeyNotFoundException", log);
                Assert.Contains("l'hôte a envoyé l'état de « masked.join." + tag + " »", log);
            }
            finally
            {
                masked?.Dispose();
                announced?.Dispose();
                unsignalled?.Dispose();
                GameFixture.EndSession();
            }
        }

        // Two mods' prefabs with one hash: each keeps its own entry, so a player asked to create
        // the second one gets the second one.
        [Fact]
        public void dupprefabs()
        {
            GameObject first = EngineHost.MakePrefab(NetObject("PeldaRex.Tests.Lampe"));
            GameObject second = EngineHost.MakePrefab(NetObject("PeldaRex.Tests.AutreLampe"));
            try
            {
                second.GetComponent<NetworkObject>().GlobalObjectIdHash = first.GetComponent<NetworkObject>().PrefabIdHash;
                NetworkManager nm = NetworkManager.Singleton;
                nm.AddNetworkPrefab(first);
                nm.AddNetworkPrefab(second);
                uint firstHash = first.GetComponent<NetworkObject>().PrefabIdHash;
                uint secondHash = second.GetComponent<NetworkObject>().PrefabIdHash;
                Assert.NotEqual(firstHash, secondHash);
                var links = nm.NetworkConfig.Prefabs.NetworkPrefabOverrideLinks;
                Assert.Same(first, links[firstHash].Prefab);
                Assert.Same(second, links[secondHash].Prefab);
            }
            finally
            {
                Unregister(first, second);
            }
        }

        // At the start, the cat food and flamethrower prefabs their mods never register are
        // registered.
        [Fact]
        public void prefabs()
        {
            NetworkPrefabs registered = NetworkManager.Singleton.NetworkConfig.Prefabs;
            Assert.True(registered.Contains(NeedyCatsPlugin.CatFoodPrefab));
            Assert.True(registered.Contains(Y4NGZCompanyPlugin.FlamethrowerPrefab));
            Assert.Contains("Modèle réseau « CatFood » (NeedyCats) enregistré", _game.Log);
            Assert.Contains("Modèle réseau « Flamethrower » (Y4NGZ) enregistré", _game.Log);
        }
    }
}
