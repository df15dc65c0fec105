// Stand-in for Unity Netcode for GameObjects, the part that is NOT Netcode API: the in-process
// network behind the stand-in, and the calls the game stand-in and the tests use to add simulated
// players.
//
// Every peer is a NetworkManager of its own, in the same process and the same scenes. The peer that
// called StartHost is the server (NetcodeHost.Server); StartClient on another peer connects it to that
// server at once (approval included: a client whose NetworkConfig.GetConfig() differs from the
// server's is refused with Netcode's "NetworkConfig mismatch" warning). Client ids start at 1.
//
// What crosses between peers:
//   - named messages (CustomMessagingManager): the bytes are copied into a new FastBufferReader and
//     handed to the handler the target peer registered under that name, synchronously, with the
//     target peer as NetworkManager.Singleton while the handler runs; the sender id is the sending
//     peer's LocalClientId (0 for the server);
//   - RPCs (NetworkBehaviour.__endSendServerRpc/__endSendClientRpc): run on the receiving peer's
//     object of the same NetworkObjectId, with that peer as Singleton;
//   - connection and disconnection callbacks, on each side.
//
// Objects: by default a client shares the server's world: it sees the objects the host spawned
// (those follow the local peer, NetworkManager.Singleton), and RPCs sent to it run on them.
// After SynchronizeClient, the client replicates instead: it received the scene synchronization
// (SceneEventData) and holds its own copies, created from its own prefab registry; later spawns and
// despawns by the server reach its copies too (only objects it observes: CheckObjectVisibility).
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Netcode
{
    public static class NetcodeHost
    {
        private static readonly Dictionary<ulong, NetworkManager> s_Clients = new Dictionary<ulong, NetworkManager>();
        private static readonly HashSet<NetworkManager> s_Replicating = new HashSet<NetworkManager>();
        private static readonly HashSet<NetworkManager> s_DroppedByServer = new HashSet<NetworkManager>();
        private static readonly List<NetworkManager> s_Created = new List<NetworkManager>();
        internal static string PendingDisconnectReason;

        // The listening server of this process (the peer that called StartHost), or null.
        public static NetworkManager Server { get; private set; }

        // Creates a client peer: a NetworkManager on a new GameObject, with its own UnityTransport and
        // a copy of the server's NetworkConfig (same settings, same registered prefabs at this point).
        // Not started: call StartClient on it (or use ConnectClient).
        public static NetworkManager CreateClient(NetworkManager server = null)
        {
            server = server ?? Server ?? NetworkManager.Singleton;
            if (server == null) throw new InvalidOperationException("NetcodeHost.CreateClient: no NetworkManager to copy the configuration from.");
            var go = new GameObject("NetworkManager (simulated client)");
            var transport = go.AddComponent<UnityTransport>();
            var client = go.AddComponent<NetworkManager>();
            // The client registers its prefabs on its own side, before it starts (not as the
            // listening server adding prefabs during the game).
            RunAs(client, () => client.NetworkConfig = server.NetworkConfig.CopyForPeer(transport));
            s_Created.Add(client);
            return client;
        }

        // CreateClient then StartClient: returns the peer, connected (IsConnectedClient) unless the
        // server refused it.
        public static NetworkManager ConnectClient(NetworkManager server = null)
        {
            NetworkManager client = CreateClient(server);
            client.StartClient();
            return client;
        }

        // The server sends the client its scene synchronization: every spawned object the client
        // observes, written by SceneEventData.WriteSceneSynchronizationData and read back on the
        // client by SceneEventData.SynchronizeSceneNetworkObjects (NetworkObject.AddSceneObject for
        // each). The client then replicates (see above). Scene events Synchronize and
        // SynchronizeComplete are raised on the client. A failure is logged, as Netcode's message
        // loop does.
        public static void SynchronizeClient(NetworkManager client)
        {
            NetworkManager server = Server;
            if (server == null || client == null || !client.IsConnectedClient) throw new InvalidOperationException("NetcodeHost.SynchronizeClient: the client is not connected to a server.");
            s_Replicating.Add(client);
            var writer = new FastBufferWriter(1024, Unity.Collections.Allocator.Temp, int.MaxValue);
            try
            {
                var serverData = new SceneEventData(server) { SceneEventType = SceneEventType.Synchronize, TargetClientId = client.LocalClientId };
                RunAs(server, () => serverData.WriteSceneSynchronizationData(writer));
                client.SceneManager.InvokeSceneEvent(new SceneEvent { SceneEventType = SceneEventType.Synchronize, ClientId = client.LocalClientId });
                var clientData = new SceneEventData(client) { SceneEventType = SceneEventType.Synchronize, TargetClientId = client.LocalClientId };
                var reader = new FastBufferReader(writer, Unity.Collections.Allocator.Temp);
                clientData.CopySceneSynchronizationData(reader);
                reader.Dispose();
                RunAs(client, () =>
                {
                    for (int i = 0; i < UnityEngine.SceneManagement.SceneManager.sceneCount; i++)
                        client.SceneManager.PopulateScenePlacedObjects(UnityEngine.SceneManagement.SceneManager.GetSceneAt(i), i == 0);
                    try { clientData.SynchronizeSceneNetworkObjects(client); }
                    catch (Exception e) { Debug.LogException(e); }
                });
                client.SceneManager.InvokeSceneEvent(new SceneEvent { SceneEventType = SceneEventType.SynchronizeComplete, ClientId = client.LocalClientId });
                if (server.SceneManager != null)
                    server.SceneManager.InvokeSceneEvent(new SceneEvent { SceneEventType = SceneEventType.SynchronizeComplete, ClientId = client.LocalClientId });
            }
            finally
            {
                writer.Dispose();
            }
        }

        // Runs action with peer as NetworkManager.Singleton, then puts the previous one back.
        public static void RunAs(NetworkManager peer, Action action)
        {
            NetworkManager previous = NetworkManager.Singleton;
            NetworkManager.Singleton = peer;
            try
            {
                action();
            }
            finally
            {
                NetworkManager.Singleton = previous;
            }
        }

        // Makes peer the local one (NetworkManager.Singleton) until the result is disposed.
        public static IDisposable ActAs(NetworkManager peer)
        {
            NetworkManager previous = NetworkManager.Singleton;
            NetworkManager.Singleton = peer;
            return new Restore(previous);
        }

        private sealed class Restore : IDisposable
        {
            private NetworkManager m_Previous;
            private bool m_Done;
            public Restore(NetworkManager previous) { m_Previous = previous; }
            public void Dispose()
            {
                if (m_Done) return;
                m_Done = true;
                NetworkManager.Singleton = m_Previous;
            }
        }

        // Shuts every peer down at once (clients first), destroys the client peers CreateClient made
        // and forgets them all. For test isolation; the server's NetworkManager itself stays.
        public static void Reset()
        {
            foreach (NetworkManager client in s_Clients.Values.Concat(s_Created).Distinct().ToList())
            {
                if (client != null) client.ShutdownInternal();
            }
            if (Server != null) Server.ShutdownInternal();
            foreach (NetworkManager created in s_Created.ToList())
            {
                if (created != null) UnityEngine.Object.DestroyImmediate(created.gameObject);
            }
            s_Created.Clear();
            s_Clients.Clear();
            s_Replicating.Clear();
            s_DroppedByServer.Clear();
            Server = null;
        }

        // --- Used by the stand-in ----------------------------------------------------------------

        internal static void RegisterServer(NetworkManager server) => Server = server;

        internal static void Forget(NetworkManager peer)
        {
            s_Replicating.Remove(peer);
            if (Server == peer) Server = null;
        }

        internal static void ForgetClient(ulong clientId) => s_Clients.Remove(clientId);

        private static NetworkManager PeerOf(NetworkManager server, ulong clientId)
        {
            if (clientId == server.LocalClientId) return server;
            if (!server.ConnectionManager.ConnectedClients.ContainsKey(clientId)) return null;
            return s_Clients.TryGetValue(clientId, out NetworkManager peer) && peer != null && peer.IsListening ? peer : null;
        }

        // The connection request of a client peer, answered by the server at once.
        internal static void RequestConnection(NetworkManager client)
        {
            NetworkManager server = Server;
            if (server == null || !server.IsListening)
            {
                client.ConnectionManager.DisconnectReason = "Failed to connect to server.";
                s_DroppedByServer.Add(client);
                client.InvokeOnClientDisconnectCallback(client.LocalClientId);
                client.ShutdownInternal();
                return;
            }
            ulong hash = 0;
            RunAs(client, () => hash = client.NetworkConfig.GetConfig());
            bool accepted = true;
            RunAs(server, () =>
            {
                if (!server.NetworkConfig.CompareConfig(hash))
                {
                    NetworkLog.LogWarning("NetworkConfig mismatch. The configuration between the server and client does not match");
                    accepted = false;
                }
            });
            if (!accepted)
            {
                s_DroppedByServer.Add(client);
                client.InvokeOnClientDisconnectCallback(client.LocalClientId);
                client.ShutdownInternal();
                return;
            }
            ulong clientId = server.ConnectionManager.NextClientId++;
            ulong transportId = server.ConnectionManager.NextTransportId++;
            server.ConnectionManager.TransportIdToClientIdMap[transportId] = clientId;
            server.ConnectionManager.ClientIdToTransportIdMap[clientId] = transportId;
            server.ConnectionManager.ConnectedClients[clientId] = new NetworkClient { ClientId = clientId, IsConnected = true, IsApproved = true };
            server.ConnectionManager.ConnectedClientIds.Add(clientId);
            if (server.NetworkConfig.NetworkTransport is UnityTransport serverTransport) serverTransport.Connections.Add(transportId);
            s_Clients[clientId] = client;
            RunAs(server, () =>
            {
                foreach (NetworkObject networkObject in server.SpawnManager.SpawnedObjectsList)
                {
                    if (networkObject.PassesVisibility(clientId)) networkObject.Observers.Add(clientId);
                }
            });
            client.LocalClientId = clientId;
            client.LocalClient = new NetworkClient { ClientId = clientId, IsConnected = true, IsApproved = true };
            client.IsConnectedClient = true;
            server.InvokeOnClientConnectedCallback(clientId);
            client.InvokeOnClientConnectedCallback(clientId);
        }

        // The server's transport dropped a connection: its client peer is disconnected (callback,
        // shutdown), the server is not told.
        internal static void TransportDisconnected(NetworkManager server, ulong transportId)
        {
            if (server == null || !server.ConnectionManager.TransportIdToClientIdMap.TryGetValue(transportId, out ulong clientId)) return;
            if (!s_Clients.TryGetValue(clientId, out NetworkManager client) || client == null || !client.IsListening) return;
            s_DroppedByServer.Add(client);
            client.ConnectionManager.DisconnectReason = PendingDisconnectReason;
            client.InvokeOnClientDisconnectCallback(client.LocalClientId);
            client.ShutdownInternal();
        }

        // A client peer shuts down: unless the server dropped it, the server sees it leave.
        internal static void ClientLeaving(NetworkManager client)
        {
            if (s_DroppedByServer.Remove(client)) return;
            NetworkManager server = Server;
            if (server == null || !client.IsConnectedClient) return;
            if (!server.ConnectionManager.ConnectedClients.ContainsKey(client.LocalClientId)) return;
            if (server.ConnectionManager.ClientIdToTransportIdMap.TryGetValue(client.LocalClientId, out ulong transportId)
                && server.NetworkConfig.NetworkTransport is UnityTransport serverTransport)
                serverTransport.Connections.Remove(transportId);
            server.OnClientDisconnectFromServer(client.LocalClientId);
        }

        internal static void DeliverNamedMessage(NetworkManager sender, ulong clientId, string messageName, byte[] payload)
        {
            NetworkManager target;
            if (sender.IsServer) target = PeerOf(sender, clientId);
            else target = sender.IsConnectedClient && Server != null && Server.ConnectionManager.ConnectedClients.ContainsKey(sender.LocalClientId) ? Server : null;
            if (target == null || !target.IsListening || target.CustomMessagingManager == null) return;
            target.CustomMessagingManager.InvokeNamedMessage(messageName, sender.LocalClientId, payload);
        }

        internal static void SendServerRpc(NetworkManager client, ulong networkObjectId, ushort behaviourId, uint rpcMethodId, byte[] payload, __RpcParams rpcParams)
        {
            NetworkManager server = Server;
            if (server == null || !server.IsListening || !client.IsConnectedClient) return;
            Action run = () =>
            {
                if (server.SpawnManager != null && server.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out NetworkObject target))
                    NetworkBehaviour.InvokeRpc(server, target, behaviourId, rpcMethodId, payload, rpcParams, true);
            };
            if (server.SpawnManager.SpawnedObjects.ContainsKey(networkObjectId)) run();
            else server.DeferredMessageManager.DeferMessage(IDeferredNetworkMessageManager.TriggerType.OnSpawn, networkObjectId, run);
        }

        internal static void SendClientRpc(NetworkManager server, ulong clientId, ulong networkObjectId, ushort behaviourId, uint rpcMethodId, byte[] payload, __RpcParams rpcParams)
        {
            NetworkManager client = PeerOf(server, clientId);
            if (client == null || client == server) return;
            if (!s_Replicating.Contains(client))
            {
                if (server.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out NetworkObject shared))
                    NetworkBehaviour.InvokeRpc(client, shared, behaviourId, rpcMethodId, payload, rpcParams, true);
                return;
            }
            Action run = () =>
            {
                if (client.SpawnManager != null && client.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out NetworkObject copy))
                    NetworkBehaviour.InvokeRpc(client, copy, behaviourId, rpcMethodId, payload, rpcParams, true);
            };
            if (client.SpawnManager.SpawnedObjects.ContainsKey(networkObjectId)) run();
            else client.DeferredMessageManager.DeferMessage(IDeferredNetworkMessageManager.TriggerType.OnSpawn, networkObjectId, run);
        }

        // A spawn on the server reaches the replicating clients that observe the object, as
        // Netcode's create-object message: the same record and behaviour data as the scene
        // synchronization.
        internal static void ReplicateSpawn(NetworkManager server, NetworkObject networkObject)
        {
            if (server != Server) return;
            foreach (NetworkManager client in s_Replicating.ToList())
            {
                if (client == null || !client.IsListening || !networkObject.Observers.Contains(client.LocalClientId)) continue;
                var writer = new FastBufferWriter(1024, Unity.Collections.Allocator.Temp, int.MaxValue);
                try
                {
                    RunAs(server, () => networkObject.GetMessageSceneObject(client.LocalClientId).Serialize(writer));
                    var reader = new FastBufferReader(writer, Unity.Collections.Allocator.Temp);
                    RunAs(client, () =>
                    {
                        try
                        {
                            var sceneObject = new NetworkObject.SceneObject();
                            sceneObject.Deserialize(reader);
                            NetworkObject.AddSceneObject(sceneObject, reader, client, true);
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }
                    });
                    reader.Dispose();
                }
                finally
                {
                    writer.Dispose();
                }
            }
        }

        internal static void ReplicateDespawn(NetworkManager server, ulong networkObjectId)
        {
            if (server != Server) return;
            foreach (NetworkManager client in s_Replicating.ToList())
            {
                if (client == null || client.SpawnManager == null) continue;
                if (!client.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out NetworkObject copy)) continue;
                RunAs(client, () => client.SpawnManager.OnDespawnObject(copy, true));
            }
        }
    }
}
