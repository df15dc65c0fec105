// Stand-in for Unity Netcode for GameObjects: NetworkSpawnManager (spawned objects of one peer,
// local spawn/despawn, creating the object a network record names) and the prefab registry
// (NetworkPrefab, NetworkPrefabs, NetworkPrefabsList, NetworkPrefabHandler).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        public readonly HashSet<NetworkObject> SpawnedObjectsList = new HashSet<NetworkObject>();
        public NetworkManager NetworkManager { get; }

        public ulong m_NetworkObjectIdCounter;

        public NetworkSpawnManager(NetworkManager networkManager)
        {
            NetworkManager = networkManager;
        }

        /// <summary>
        /// Every call returns a new id, one above the last; real Netcode can instead hand back ids
        /// of despawned objects once their recycle delay has passed, when RecycleNetworkIds is on
        /// in the network config.
        /// </summary>
        public ulong GetNetworkObjectId() => ++m_NetworkObjectIdCounter;

        // Finds the object to create for a hash received from the network: a prefab handler's, else
        // the registered prefab (or its override target), instantiated for this peer. Null (with
        // Netcode's error) when the hash is unknown.
        public NetworkObject GetNetworkObjectToSpawn(uint globalObjectIdHash, ulong ownerId, Vector3? position, Quaternion? rotation, bool isScenePlaced = false)
        {
            NetworkObject networkObject = null;
            if (NetworkManager.PrefabHandler.ContainsHandler(globalObjectIdHash))
            {
                networkObject = NetworkManager.PrefabHandler.HandleNetworkPrefabSpawn(globalObjectIdHash, ownerId, position ?? Vector3.zero, rotation ?? Quaternion.identity);
                if (networkObject != null) networkObject.NetworkManagerOwner = NetworkManager;
                return networkObject;
            }
            if (NetworkManager.NetworkConfig.Prefabs.NetworkPrefabOverrideLinks.TryGetValue(globalObjectIdHash, out NetworkPrefab networkPrefab))
            {
                GameObject prefab;
                switch (networkPrefab.Override)
                {
                    case NetworkPrefabOverride.Hash:
                    case NetworkPrefabOverride.Prefab:
                        prefab = networkPrefab.OverridingTargetPrefab;
                        break;
                    default:
                        prefab = networkPrefab.Prefab;
                        break;
                }
                if (prefab == null)
                {
                    NetworkLog.LogError("NetworkPrefab could not be found. Is the prefab registered with NetworkManager?");
                    return null;
                }
                return InstantiateNetworkPrefab(prefab, globalObjectIdHash, position, rotation);
            }
            NetworkLog.LogError("Failed to create object locally. [globalObjectIdHash=" + globalObjectIdHash + "]. NetworkPrefab could not be found. Is the prefab registered with NetworkManager?");
            return networkObject;
        }

        public NetworkObject InstantiateNetworkPrefab(GameObject networkPrefab, uint prefabGlobalObjectIdHash, Vector3? position, Quaternion? rotation)
        {
            var networkObject = UnityEngine.Object.Instantiate(networkPrefab).GetComponent<NetworkObject>();
            networkObject.transform.position = position ?? networkObject.transform.position;
            networkObject.transform.rotation = rotation ?? networkObject.transform.rotation;
            networkObject.NetworkManagerOwner = NetworkManager;
            networkObject.PrefabGlobalObjectIdHash = prefabGlobalObjectIdHash;
            return networkObject;
        }

        // Client side: the object a scene-synchronization record names.
        public NetworkObject CreateLocalNetworkObject(NetworkObject.SceneObject sceneObject)
        {
            Vector3? position = sceneObject.HasTransform ? sceneObject.Position : (Vector3?)null;
            Quaternion? rotation = sceneObject.HasTransform ? sceneObject.Rotation : (Quaternion?)null;
            if (!NetworkManager.NetworkConfig.EnableSceneManagement || !sceneObject.IsSceneObject)
                return GetNetworkObjectToSpawn(sceneObject.Hash, sceneObject.OwnerClientId, position, rotation, sceneObject.IsSceneObject);
            NetworkObject networkObject = NetworkManager.SceneManager.GetSceneRelativeInSceneNetworkObject(sceneObject.Hash, sceneObject.NetworkSceneHandle);
            if (networkObject == null)
            {
                NetworkLog.LogError("NetworkPrefab hash was not found! In-Scene placed NetworkObject soft synchronization failure for Hash: " + sceneObject.Hash + "!");
            }
            return networkObject;
        }

        public void SpawnNetworkObjectLocally(NetworkObject networkObject, ulong networkId, bool sceneObject, bool playerObject, ulong ownerClientId, bool destroyWithScene)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject), "Cannot spawn null object");
            if (networkObject.IsSpawned) throw new SpawnStateException("Object is already spawned");
            if (!sceneObject && networkObject.GetComponentsInChildren<NetworkObject>().Length > 1)
                Debug.LogError("Spawning NetworkObjects with nested NetworkObjects is only supported for scene objects. Child NetworkObjects will not be spawned over the network!");
            if (SpawnedObjects.ContainsKey(networkId))
            {
                Debug.LogWarning("Trying to spawn NetworkObjectId " + networkId + " that already exists!");
                return;
            }
            if (networkObject.NetworkManagerOwner == null && NetworkManager != NetworkManager.Singleton) networkObject.NetworkManagerOwner = NetworkManager;
            networkObject.IsSpawned = true;
            networkObject.IsSceneObject = sceneObject;
            networkObject.DestroyWithScene = sceneObject || destroyWithScene;
            networkObject.OwnerClientId = ownerClientId;
            networkObject.IsPlayerObject = playerObject;
            networkObject.NetworkObjectId = networkId;
            networkObject.m_CachedParent = networkObject.transform.parent;
            if (networkId > m_NetworkObjectIdCounter && NetworkManager.IsServer) m_NetworkObjectIdCounter = networkId;
            SpawnedObjects.Add(networkId, networkObject);
            SpawnedObjectsList.Add(networkObject);
            if (NetworkManager.IsServer)
            {
                networkObject.Observers.Clear();
                foreach (ulong clientId in NetworkManager.ConnectedClientsIds)
                {
                    if (networkObject.PassesVisibility(clientId)) networkObject.Observers.Add(clientId);
                }
                if (playerObject && NetworkManager.ConnectionManager.ConnectedClients.TryGetValue(ownerClientId, out NetworkClient client))
                    client.PlayerObject = networkObject;
            }
            else if (NetworkManager.LocalClient != null && playerObject && ownerClientId == NetworkManager.LocalClientId)
            {
                NetworkManager.LocalClient.PlayerObject = networkObject;
            }
            networkObject.InvokeBehaviourNetworkSpawn();
            NetworkManager.DeferredMessageManager.ProcessTriggers(IDeferredNetworkMessageManager.TriggerType.OnSpawn, networkId);
        }

        // Netcode's start sweep on the server: every active NetworkObject of this peer that was never
        // spawned nor instantiated by Netcode is an in-scene object and spawns now.
        public void ServerSpawnSceneObjectsOnStartSweep()
        {
            foreach (NetworkObject networkObject in UnityEngine.Object.FindObjectsOfType<NetworkObject>())
            {
                if (networkObject.NetworkManager == NetworkManager && networkObject.IsSceneObject == null && !networkObject.IsSpawned)
                    SpawnNetworkObjectLocally(networkObject, GetNetworkObjectId(), true, false, networkObject.OwnerClientId, true);
            }
        }

        public void DespawnObject(NetworkObject networkObject, bool destroyObject = false)
        {
            if (!NetworkManager.IsServer) throw new NotServerException("Only server can despawn objects");
            if (!networkObject.IsSpawned) throw new SpawnStateException("Object is not spawned");
            OnDespawnObject(networkObject, destroyObject);
        }

        // Despawns on this peer: OnNetworkDespawn on its behaviours, out of the spawned lists, then
        // destroyed (through its prefab handler if it has one) when asked. On the server, clients
        // holding a copy of it get the despawn too.
        public void OnDespawnObject(NetworkObject networkObject, bool destroyGameObject)
        {
            if (NetworkManager == null) return;
            if (!SpawnedObjects.ContainsKey(networkObject.NetworkObjectId))
            {
                Debug.LogWarning("Trying to destroy object " + networkObject.NetworkObjectId + " but it doesn't seem to exist anymore!");
                return;
            }
            networkObject.InvokeBehaviourNetworkDespawn();
            if (NetworkManager.IsServer) NetcodeHost.ReplicateDespawn(NetworkManager, networkObject.NetworkObjectId);
            networkObject.IsSpawned = false;
            if (SpawnedObjects.Remove(networkObject.NetworkObjectId)) SpawnedObjectsList.Remove(networkObject);
            networkObject.Observers.Clear();
            if (destroyGameObject && networkObject != null && networkObject.gameObject != null)
            {
                if (NetworkManager.PrefabHandler.ContainsHandler(networkObject))
                    NetworkManager.PrefabHandler.HandleNetworkPrefabDestroy(networkObject);
                else
                    UnityEngine.Object.Destroy(networkObject.gameObject);
            }
        }

        // At shutdown: this peer's spawned objects despawn; those Netcode instantiated are destroyed,
        // in-scene ones stay for their scene.
        public void DespawnAndDestroyNetworkObjects()
        {
            foreach (NetworkObject networkObject in SpawnedObjectsList.ToList())
            {
                if (networkObject == null) continue;
                if (NetworkManager.PrefabHandler.ContainsHandler(networkObject))
                {
                    OnDespawnObject(networkObject, false);
                    NetworkManager.PrefabHandler.HandleNetworkPrefabDestroy(networkObject);
                }
                else
                {
                    OnDespawnObject(networkObject, networkObject.IsSceneObject == false);
                }
            }
            foreach (NetworkObject networkObject in UnityEngine.Object.FindObjectsOfType<NetworkObject>(true))
            {
                if (networkObject.NetworkManagerOwner == NetworkManager && !networkObject.IsSpawned && networkObject.IsSceneObject == false)
                    UnityEngine.Object.Destroy(networkObject.gameObject);
            }
        }
    }

    public enum NetworkPrefabOverride
    {
        None,
        Prefab,
        Hash
    }

    [Serializable]
    public class NetworkPrefab
    {
        public NetworkPrefabOverride Override;
        public GameObject Prefab;
        public GameObject SourcePrefabToOverride;
        public uint SourceHashToOverride;
        public GameObject OverridingTargetPrefab;

        public uint SourcePrefabGlobalObjectIdHash
        {
            get
            {
                switch (Override)
                {
                    case NetworkPrefabOverride.None:
                        if (Prefab != null && Prefab.TryGetComponent(out NetworkObject no)) return no.EnsureGlobalObjectIdHash();
                        throw new InvalidOperationException("Prefab field is not set or is not a NetworkObject");
                    case NetworkPrefabOverride.Prefab:
                        if (SourcePrefabToOverride != null && SourcePrefabToOverride.TryGetComponent(out no)) return no.EnsureGlobalObjectIdHash();
                        throw new InvalidOperationException("Source Prefab field is not set or is not a NetworkObject");
                    case NetworkPrefabOverride.Hash:
                        return SourceHashToOverride;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        public uint TargetPrefabGlobalObjectIdHash
        {
            get
            {
                switch (Override)
                {
                    case NetworkPrefabOverride.None:
                        return 0;
                    case NetworkPrefabOverride.Prefab:
                    case NetworkPrefabOverride.Hash:
                        if (OverridingTargetPrefab != null && OverridingTargetPrefab.TryGetComponent(out NetworkObject no)) return no.EnsureGlobalObjectIdHash();
                        throw new InvalidOperationException("Target Prefab field is not set or is not a NetworkObject");
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        public bool Validate(int index = -1)
        {
            if (Override == NetworkPrefabOverride.None)
            {
                if (Prefab == null)
                {
                    NetworkLog.LogWarning("NetworkPrefab cannot be null (NetworkPrefab at index: " + index + ")");
                    return false;
                }
                if (Prefab.GetComponent<NetworkObject>() == null)
                {
                    NetworkLog.LogWarning("NetworkPrefab (\"" + Prefab.name + "\") is missing a NetworkObject component (entry will be ignored).");
                    return false;
                }
                return true;
            }
            switch (Override)
            {
                case NetworkPrefabOverride.Hash:
                    if (SourceHashToOverride == 0)
                    {
                        NetworkLog.LogWarning("NetworkPrefab SourceHashToOverride is zero (entry will be ignored).");
                        return false;
                    }
                    break;
                case NetworkPrefabOverride.Prefab:
                    if (SourcePrefabToOverride == null || SourcePrefabToOverride.GetComponent<NetworkObject>() == null)
                    {
                        NetworkLog.LogWarning("NetworkPrefab SourcePrefabToOverride is null or has no NetworkObject (entry will be ignored).");
                        return false;
                    }
                    break;
            }
            if (OverridingTargetPrefab == null)
            {
                NetworkLog.LogWarning("NetworkPrefab OverridingTargetPrefab is null!");
                return false;
            }
            return true;
        }

        public override string ToString() => "{SourceHash: " + SourceHashToOverride + ", TargetHash: " + (OverridingTargetPrefab != null ? OverridingTargetPrefab.name : "null") + "}";
    }

    // A prefab list asset (the game's and mods' lists of network prefabs).
    public class NetworkPrefabsList : ScriptableObject
    {
        public List<NetworkPrefab> List = new List<NetworkPrefab>();

        public IReadOnlyList<NetworkPrefab> PrefabList => List;
    }

    // The registered prefabs: entries (m_Prefabs) and, by source hash, the entry that creates it.
    [Serializable]
    public class NetworkPrefabs
    {
        public List<NetworkPrefabsList> NetworkPrefabsLists = new List<NetworkPrefabsList>();
        [NonSerialized] public Dictionary<uint, NetworkPrefab> NetworkPrefabOverrideLinks = new Dictionary<uint, NetworkPrefab>();
        [NonSerialized] public Dictionary<uint, uint> OverrideToNetworkPrefab = new Dictionary<uint, uint>();
        [NonSerialized] private List<NetworkPrefab> m_Prefabs = new List<NetworkPrefab>();
        [NonSerialized] private List<NetworkPrefab> m_RuntimeAddedPrefabs = new List<NetworkPrefab>();

        public IReadOnlyList<NetworkPrefab> Prefabs => m_Prefabs;

        // Rebuilds the registry from the lists and the prefabs added at run time (done when the
        // network starts); invalid entries and duplicates are left out, with a warning.
        public void Initialize(bool warnInvalid = true)
        {
            NetworkPrefabOverrideLinks.Clear();
            OverrideToNetworkPrefab.Clear();
            var prefabs = new List<NetworkPrefab>();
            foreach (NetworkPrefabsList list in NetworkPrefabsLists)
            {
                if (list != null) prefabs.AddRange(list.PrefabList);
            }
            prefabs.AddRange(m_RuntimeAddedPrefabs);
            m_Prefabs = new List<NetworkPrefab>();
            var removed = new List<NetworkPrefab>();
            foreach (NetworkPrefab networkPrefab in prefabs)
            {
                if (m_Prefabs.Contains(networkPrefab)) continue;
                if (AddPrefabRegistration(networkPrefab)) m_Prefabs.Add(networkPrefab);
                else removed.Add(networkPrefab);
            }
            if (warnInvalid && removed.Count > 0)
                NetworkLog.LogWarning("Removing invalid prefabs from Network Prefab registration: " + string.Join(", ", removed.Select(p => p == null ? "null" : p.Prefab != null ? p.Prefab.name : p.ToString())));
        }

        public bool Add(NetworkPrefab networkPrefab)
        {
            if (!AddPrefabRegistration(networkPrefab)) return false;
            m_Prefabs.Add(networkPrefab);
            m_RuntimeAddedPrefabs.Add(networkPrefab);
            return true;
        }

        public void Remove(NetworkPrefab prefab)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            m_Prefabs.Remove(prefab);
            m_RuntimeAddedPrefabs.Remove(prefab);
            OverrideToNetworkPrefab.Remove(prefab.TargetPrefabGlobalObjectIdHash);
            NetworkPrefabOverrideLinks.Remove(prefab.SourcePrefabGlobalObjectIdHash);
        }

        public void Remove(GameObject prefab)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            foreach (NetworkPrefab entry in m_Prefabs.Where(p => p != null && p.Prefab == prefab).ToList()) Remove(entry);
        }

        public bool Contains(GameObject prefab) => m_Prefabs.Any(p => p != null && (p.Prefab == prefab || p.SourcePrefabToOverride == prefab || p.OverridingTargetPrefab == prefab));

        // One entry per source hash: a second prefab with the same GlobalObjectIdHash is refused.
        private bool AddPrefabRegistration(NetworkPrefab networkPrefab)
        {
            if (networkPrefab == null || !networkPrefab.Validate()) return false;
            uint source = networkPrefab.SourcePrefabGlobalObjectIdHash;
            if (NetworkPrefabOverrideLinks.ContainsKey(source))
            {
                GameObject go = networkPrefab.Prefab != null ? networkPrefab.Prefab : networkPrefab.SourcePrefabToOverride;
                Debug.LogError("NetworkPrefab (" + (go != null ? go.name : "?") + ") has a duplicate GlobalObjectIdHash source entry value of: " + source + "!");
                return false;
            }
            if (networkPrefab.Override == NetworkPrefabOverride.None)
            {
                NetworkPrefabOverrideLinks.Add(source, networkPrefab);
                return true;
            }
            uint target = networkPrefab.TargetPrefabGlobalObjectIdHash;
            if (OverrideToNetworkPrefab.ContainsKey(target))
            {
                NetworkLog.LogWarning("NetworkPrefab (\"" + (networkPrefab.Prefab != null ? networkPrefab.Prefab.name : "?") + "\") has a duplicate GlobalObjectIdHash target entry value of: " + target + "! Removing entry from list!");
                return false;
            }
            NetworkPrefabOverrideLinks.Add(source, networkPrefab);
            OverrideToNetworkPrefab.Add(target, source);
            return true;
        }
    }

    public interface INetworkPrefabInstanceHandler
    {
        NetworkObject Instantiate(ulong ownerClientId, Vector3 position, Quaternion rotation);
        void Destroy(NetworkObject networkObject);
    }

    // Custom creation and destruction of prefab instances, by prefab hash.
    public class NetworkPrefabHandler
    {
        private readonly Dictionary<uint, INetworkPrefabInstanceHandler> m_PrefabAssetToPrefabHandler = new Dictionary<uint, INetworkPrefabInstanceHandler>();
        private readonly Dictionary<uint, uint> m_PrefabInstanceToPrefabAsset = new Dictionary<uint, uint>();

        public bool ContainsHandler(NetworkObject networkObject) => ContainsHandler(networkObject.EnsureGlobalObjectIdHash());

        public bool ContainsHandler(uint networkPrefabHash) =>
            m_PrefabAssetToPrefabHandler.ContainsKey(networkPrefabHash) || m_PrefabInstanceToPrefabAsset.ContainsKey(networkPrefabHash);

        public NetworkObject HandleNetworkPrefabSpawn(uint networkPrefabAssetHash, ulong ownerClientId, Vector3 position, Quaternion rotation)
        {
            if (!m_PrefabAssetToPrefabHandler.TryGetValue(networkPrefabAssetHash, out INetworkPrefabInstanceHandler handler)) return null;
            NetworkObject networkObject = handler.Instantiate(ownerClientId, position, rotation);
            if (networkObject != null)
            {
                uint instanceHash = networkObject.EnsureGlobalObjectIdHash();
                if (instanceHash != networkPrefabAssetHash) m_PrefabInstanceToPrefabAsset[instanceHash] = networkPrefabAssetHash;
            }
            return networkObject;
        }

        public void HandleNetworkPrefabDestroy(NetworkObject networkObjectInstance)
        {
            uint hash = networkObjectInstance.EnsureGlobalObjectIdHash();
            if (m_PrefabInstanceToPrefabAsset.TryGetValue(hash, out uint assetHash)) hash = assetHash;
            if (m_PrefabAssetToPrefabHandler.TryGetValue(hash, out INetworkPrefabInstanceHandler handler)) handler.Destroy(networkObjectInstance);
        }
    }
}
