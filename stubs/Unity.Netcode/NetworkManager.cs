// Stand-in for Unity Netcode for GameObjects: NetworkManager, NetworkClient, NetworkConfig, the
// connection manager, NetworkTransport, NetworkDelivery, Netcode's exceptions and log prefix.
// Host and clients share one process: each peer is a NetworkManager of its own; Singleton is the
// local peer. StartHost makes a peer the in-process server; StartClient connects a peer to it
// (see NetcodeHost, not Netcode API, for creating the extra peers and acting as one of them).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced
    }

    public class NotServerException : Exception
    {
        public NotServerException() { }
        public NotServerException(string message) : base(message) { }
    }

    public class NotListeningException : Exception
    {
        public NotListeningException() { }
        public NotListeningException(string message) : base(message) { }
    }

    public class SpawnStateException : Exception
    {
        public SpawnStateException() { }
        public SpawnStateException(string message) : base(message) { }
    }

    // Netcode's log lines carry the "[Netcode] " prefix (PlayerReports filters warnings on it).
    internal static class NetworkLog
    {
        internal static void LogWarning(string message) => Debug.LogWarning("[Netcode] " + message);
        internal static void LogError(string message) => Debug.LogError("[Netcode] " + message);
    }

    public class NetworkClient
    {
        public ulong ClientId;
        public NetworkObject PlayerObject;
        public bool IsConnected { get; internal set; }
        public bool IsApproved { get; internal set; }
    }

    // The server's bookkeeping of transport connections (internal in Netcode).
    public sealed class NetworkConnectionManager
    {
        public readonly Dictionary<ulong, ulong> TransportIdToClientIdMap = new Dictionary<ulong, ulong>();
        public readonly Dictionary<ulong, ulong> ClientIdToTransportIdMap = new Dictionary<ulong, ulong>();
        public readonly Dictionary<ulong, NetworkClient> ConnectedClients = new Dictionary<ulong, NetworkClient>();
        public readonly List<ulong> ConnectedClientIds = new List<ulong>();
        public string DisconnectReason;
        internal ulong NextClientId = 1;
        internal ulong NextTransportId = 1;

        public void Clear()
        {
            TransportIdToClientIdMap.Clear();
            ClientIdToTransportIdMap.Clear();
            ConnectedClients.Clear();
            ConnectedClientIds.Clear();
            NextClientId = 1;
            NextTransportId = 1;
        }
    }

    public abstract class NetworkTransport : MonoBehaviour
    {
        public abstract void Initialize(NetworkManager networkManager = null);
        public abstract bool StartServer();
        public abstract bool StartClient();
        public abstract void DisconnectRemoteClient(ulong clientId);
        public abstract void Shutdown();
    }

    [Serializable]
    public class NetworkConfig
    {
        public ushort ProtocolVersion;
        public NetworkTransport NetworkTransport;
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
        public uint TickRate = 30;
        public bool ConnectionApproval;
        public bool EnableSceneManagement = true;
        public bool ForceSamePrefabs = true;
        public float SpawnTimeout = 1f;

        [NonSerialized] private ulong? m_ConfigHash;

        public void InitializePrefabs() => Prefabs.Initialize();

        public void ClearConfigHash() => m_ConfigHash = null;

        // The connection fingerprint compared by the server with the joining client's. Netcode hashes
        // the same fields with xxHash64 (the prefab hashes only with ForceSamePrefabs, sorted); the
        // stand-in uses FNV-1a 64 over the same bytes.
        public ulong GetConfig(bool cache = true)
        {
            if (m_ConfigHash != null && cache) return m_ConfigHash.Value;
            var writer = new FastBufferWriter(1024, Unity.Collections.Allocator.Temp, int.MaxValue);
            try
            {
                writer.WriteValueSafe(ProtocolVersion);
                writer.WriteValueSafe(NetworkManager.ProtocolVersionText);
                if (ForceSamePrefabs)
                {
                    foreach (uint hash in Prefabs.NetworkPrefabOverrideLinks.Keys.OrderBy(k => k)) writer.WriteValueSafe(hash);
                }
                writer.WriteValueSafe(TickRate);
                writer.WriteValueSafe(ConnectionApproval);
                writer.WriteValueSafe(ForceSamePrefabs);
                writer.WriteValueSafe(EnableSceneManagement);
                ulong h = 14695981039346656037UL;
                foreach (byte b in writer.ToArray()) { h ^= b; h *= 1099511628211UL; }
                if (cache) m_ConfigHash = h;
                return h;
            }
            finally
            {
                writer.Dispose();
            }
        }

        public bool CompareConfig(ulong hash) => hash == GetConfig();

        // A client peer's config: the same settings and a copy of the registered prefabs.
        public NetworkConfig CopyForPeer(NetworkTransport transport)
        {
            var copy = (NetworkConfig)MemberwiseClone();
            copy.m_ConfigHash = null;
            copy.NetworkTransport = transport;
            copy.Prefabs = new NetworkPrefabs();
            foreach (NetworkPrefab p in Prefabs.Prefabs)
            {
                if (p != null && (p.Override != NetworkPrefabOverride.None || p.Prefab != null)) copy.Prefabs.Add(p);
            }
            return copy;
        }
    }

    public partial class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public const string ProtocolVersionText = "1.x (stand-in)";

        // Messages of more bytes need NetworkDelivery.ReliableFragmentedSequenced.
        public const int NonFragmentedMessageMaxSize = 1300;

        public static NetworkManager Singleton { get; internal set; }

        // Legacy RPC table of Netcode before 1.8: handlers by RPC id, filled by code compiled
        // against it. Current Netcode reads NetworkBehaviour.__rpc_func_table only.
        public delegate void RpcReceiveHandler(NetworkBehaviour behaviour, FastBufferReader reader, __RpcParams parameters);
        public static readonly Dictionary<uint, RpcReceiveHandler> __rpc_func_table = new Dictionary<uint, RpcReceiveHandler>();

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public bool DontDestroy = true;

        public NetworkConnectionManager ConnectionManager = new NetworkConnectionManager();

        public bool IsServer { get; internal set; }
        public bool IsClient { get; internal set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; internal set; }
        public bool IsConnectedClient { get; internal set; }
        public bool ShutdownInProgress { get; internal set; }
        public ulong LocalClientId { get; internal set; }
        public NetworkClient LocalClient { get; internal set; }
        public string DisconnectReason => ConnectionManager.DisconnectReason;

        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }
        public NetworkSceneManager SceneManager { get; private set; }
        public DeferredMessageManager DeferredMessageManager { get; private set; }

        private NetworkPrefabHandler m_PrefabHandler;
        public NetworkPrefabHandler PrefabHandler => m_PrefabHandler ?? (m_PrefabHandler = new NetworkPrefabHandler());

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        public IReadOnlyList<ulong> ConnectedClientsIds =>
            IsServer ? ConnectionManager.ConnectedClientIds : throw new NotServerException("ConnectedClientIds should only be accessed on server.");

        public void SetSingleton() => Singleton = this;

        private void Awake()
        {
            if (DontDestroy && transform.parent == null) DontDestroyOnLoad(gameObject);
        }

        private void OnEnable()
        {
            if (Singleton == null) SetSingleton();
        }

        private void OnDestroy()
        {
            ShutdownInternal();
            if (Singleton == this) Singleton = null;
        }

        // Netcode runs this in its own player-loop stage each frame: stale deferred messages are
        // dropped, those waiting for the next frame run, and a requested shutdown completes.
        private void Update()
        {
            if (DeferredMessageManager != null)
            {
                DeferredMessageManager.CleanupStaleTriggers();
                DeferredMessageManager.ProcessNextFrame();
            }
            if (ShutdownInProgress) ShutdownInternal();
        }

        private void Initialize()
        {
            ShutdownInProgress = false;
            ConnectionManager.Clear();
            ConnectionManager.DisconnectReason = null;
            NetworkConfig.InitializePrefabs();
            NetworkConfig.NetworkTransport.Initialize(this);
            SpawnManager = new NetworkSpawnManager(this);
            CustomMessagingManager = new CustomMessagingManager(this);
            SceneManager = new NetworkSceneManager(this);
            DeferredMessageManager = new DeferredMessageManager(this);
        }

        private bool CanStart(string what)
        {
            if (IsListening)
            {
                NetworkLog.LogWarning("Cannot start " + what + " while an instance is already running");
                return false;
            }
            if (NetworkConfig.NetworkTransport == null)
            {
                NetworkLog.LogError("No transport has been selected!");
                return false;
            }
            return true;
        }

        public bool StartHost()
        {
            if (!CanStart("Host")) return false;
            Initialize();
            if (!NetworkConfig.NetworkTransport.StartServer())
            {
                NetworkLog.LogError("Server is shutting down due to network transport start failure of " + NetworkConfig.NetworkTransport.GetType().Name + "!");
                ShutdownInternal();
                return false;
            }
            IsServer = true;
            IsClient = true;
            IsListening = true;
            LocalClientId = ServerClientId;
            NetcodeHost.RegisterServer(this);
            var host = new NetworkClient { ClientId = ServerClientId, IsConnected = true, IsApproved = true };
            ConnectionManager.ConnectedClients[ServerClientId] = host;
            ConnectionManager.ConnectedClientIds.Add(ServerClientId);
            LocalClient = host;
            IsConnectedClient = true;
            SpawnManager.ServerSpawnSceneObjectsOnStartSweep();
            InvokeOnClientConnectedCallback(ServerClientId);
            return true;
        }

        public bool StartClient()
        {
            if (!CanStart("Client")) return false;
            Initialize();
            if (!NetworkConfig.NetworkTransport.StartClient())
            {
                NetworkLog.LogWarning("Client is shutting down due to network transport start failure of " + NetworkConfig.NetworkTransport.GetType().Name + "!");
                ShutdownInternal();
                return false;
            }
            IsClient = true;
            IsListening = true;
            LocalClientId = 0;
            // The connection request reaches the in-process server at once.
            NetcodeHost.RequestConnection(this);
            return true;
        }

        // Netcode finishes the shutdown during the next frame; ShutdownInProgress is true meanwhile.
        public void Shutdown(bool discardMessageQueue = false)
        {
            // discardMessageQueue is ignored in this stub. In Netcode it makes the shutdown drop
            // the messages still queued instead of sending them first.
            if (IsListening || IsServer || IsClient) ShutdownInProgress = true;
        }

        public void DisconnectClient(ulong clientId) => DisconnectClient(clientId, null);

        public void DisconnectClient(ulong clientId, string reason)
        {
            if (!IsServer) throw new NotServerException("Only server can disconnect remote clients. Please use `Shutdown()` instead.");
            if (clientId == ServerClientId) throw new NotServerException("Client ID " + ServerClientId + " is the server's client id, it can't be disconnected");
            if (!ConnectionManager.ClientIdToTransportIdMap.TryGetValue(clientId, out ulong transportId)) return;
            NetcodeHost.PendingDisconnectReason = reason;
            try { NetworkConfig.NetworkTransport.DisconnectRemoteClient(transportId); }
            finally { NetcodeHost.PendingDisconnectReason = null; }
            OnClientDisconnectFromServer(clientId);
        }

        // Server side: a client left (or was removed): it leaves the lists, the objects it owned
        // go back to the server, and OnClientDisconnectCallback runs.
        public void OnClientDisconnectFromServer(ulong clientId)
        {
            if (!ConnectionManager.ConnectedClients.ContainsKey(clientId)) return;
            ConnectionManager.ConnectedClients.Remove(clientId);
            ConnectionManager.ConnectedClientIds.Remove(clientId);
            if (ConnectionManager.ClientIdToTransportIdMap.TryGetValue(clientId, out ulong transportId))
            {
                ConnectionManager.ClientIdToTransportIdMap.Remove(clientId);
                ConnectionManager.TransportIdToClientIdMap.Remove(transportId);
            }
            if (SpawnManager != null)
            {
                foreach (NetworkObject no in SpawnManager.SpawnedObjectsList.ToList())
                {
                    no.Observers.Remove(clientId);
                    // The stub hands every object the leaving client owned to the server and
                    // despawns nothing. Netcode despawns and destroys such objects, and hands one
                    // to the server only when its DontDestroyWithOwner is set.
                    if (no.OwnerClientId == clientId) no.OwnerClientId = ServerClientId;
                }
            }
            NetcodeHost.ForgetClient(clientId);
            InvokeOnClientDisconnectCallback(clientId);
        }

        public void InvokeOnClientConnectedCallback(ulong clientId) =>
            NetcodeHost.RunAs(this, () => Invoke(OnClientConnectedCallback, clientId));

        public void InvokeOnClientDisconnectCallback(ulong clientId) =>
            NetcodeHost.RunAs(this, () => Invoke(OnClientDisconnectCallback, clientId));

        // Each subscriber runs on its own: an exception is logged and the others still run.
        private static void Invoke(Action<ulong> callback, ulong clientId)
        {
            if (callback == null) return;
            foreach (Action<ulong> handler in callback.GetInvocationList())
            {
                try { handler(clientId); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public void ShutdownInternal()
        {
            if (!IsListening && !IsServer && !IsClient && SpawnManager == null)
            {
                ShutdownInProgress = false;
                return;
            }
            ShutdownInProgress = true;
            if (IsServer)
            {
                foreach (ulong id in ConnectionManager.ConnectedClientIds.ToList())
                {
                    if (id != ServerClientId) DisconnectClient(id, "Disconnected due to host shutting down.");
                }
            }
            else if (IsClient)
            {
                NetcodeHost.ClientLeaving(this);
            }
            if (SpawnManager != null) SpawnManager.DespawnAndDestroyNetworkObjects();
            if (NetworkConfig.NetworkTransport != null) NetworkConfig.NetworkTransport.Shutdown();
            NetcodeHost.Forget(this);
            IsServer = false;
            IsClient = false;
            IsListening = false;
            IsConnectedClient = false;
            LocalClientId = 0;
            LocalClient = null;
            ConnectionManager.ConnectedClients.Clear();
            ConnectionManager.ConnectedClientIds.Clear();
            ConnectionManager.TransportIdToClientIdMap.Clear();
            ConnectionManager.ClientIdToTransportIdMap.Clear();
            SpawnManager = null;
            CustomMessagingManager = null;
            SceneManager = null;
            DeferredMessageManager = null;
            ShutdownInProgress = false;
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            if (IsListening && NetworkConfig.ForceSamePrefabs)
                throw new Exception("All prefabs must be registered before starting NetworkManager when ForceSamePrefabs is enabled.");
            var networkObject = prefab.GetComponent<NetworkObject>();
            if (networkObject == null) throw new Exception("All NetworkPrefabs must contain a NetworkObject component.");
            bool added = NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
            if (IsListening && added && DeferredMessageManager != null)
                DeferredMessageManager.ProcessTriggers(IDeferredNetworkMessageManager.TriggerType.OnAddPrefab, networkObject.GlobalObjectIdHash);
        }
    }
}
