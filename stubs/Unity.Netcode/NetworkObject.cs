// Stand-in for Unity Netcode for GameObjects: NetworkObject (identity, spawn state, ownership,
// visibility, parenting, the synchronization of its NetworkBehaviours, and the scene-object record
// SceneObject sent to a joining client) and NetworkObjectReference.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed partial class NetworkObject : MonoBehaviour
    {
        public delegate bool VisibilityDelegate(ulong clientId);

        // Identifies the prefab or scene object on every peer. Netcode bakes it in the editor; the
        // stand-in takes a stable hash of the object's name (without "(Clone)") when it is 0.
        public uint GlobalObjectIdHash;
        // Hash the object was instantiated under when spawned from the network (an override's source).
        [NonSerialized] public uint PrefabGlobalObjectIdHash;
        // The peer this object belongs to; null means NetworkManager.Singleton.
        [NonSerialized] public NetworkManager NetworkManagerOwner;

        public bool AutoObjectParentSync = true;
        [NonSerialized] public VisibilityDelegate CheckObjectVisibility;
        [NonSerialized] public bool DestroyWithScene;

        [field: NonSerialized] public ulong NetworkObjectId { get; internal set; }
        [field: NonSerialized] public bool IsSpawned { get; internal set; }
        [field: NonSerialized] public bool? IsSceneObject { get; internal set; }
        [field: NonSerialized] public bool IsPlayerObject { get; internal set; }
        [NonSerialized] public ulong m_OwnerClientId;
        [NonSerialized] public HashSet<ulong> Observers = new HashSet<ulong>();
        [NonSerialized] public Transform m_CachedParent;
        [NonSerialized] public List<NetworkBehaviour> m_ChildNetworkBehaviours;

        public NetworkManager NetworkManager => NetworkManagerOwner != null ? NetworkManagerOwner : NetworkManager.Singleton;
        public uint PrefabIdHash => EnsureGlobalObjectIdHash();
        public ulong OwnerClientId
        {
            get => m_OwnerClientId;
            internal set => m_OwnerClientId = value;
        }
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        // The NetworkBehaviours this object drives: those below it whose nearest NetworkObject is
        // this one, inactive ones included, in hierarchy order.
        public List<NetworkBehaviour> ChildNetworkBehaviours
        {
            get
            {
                if (m_ChildNetworkBehaviours != null) return m_ChildNetworkBehaviours;
                m_ChildNetworkBehaviours = new List<NetworkBehaviour>();
                foreach (NetworkBehaviour b in GetComponentsInChildren<NetworkBehaviour>(true))
                {
                    if (b.NetworkObject == this) m_ChildNetworkBehaviours.Add(b);
                }
                return m_ChildNetworkBehaviours;
            }
        }

        public uint EnsureGlobalObjectIdHash()
        {
            if (GlobalObjectIdHash != 0) return GlobalObjectIdHash;
            string name = gameObject != null ? gameObject.name : "";
            while (name.EndsWith("(Clone)", StringComparison.Ordinal)) name = name.Substring(0, name.Length - "(Clone)".Length).TrimEnd();
            uint h = 2166136261u;
            foreach (char c in name) { h ^= c; h *= 16777619u; }
            GlobalObjectIdHash = h == 0 ? 1u : h;
            return GlobalObjectIdHash;
        }

        // Unity does not copy runtime state on Instantiate: a copy that carries the spawn state of
        // its original (not registered as itself anywhere) starts over unspawned.
        private void Awake()
        {
            EnsureGlobalObjectIdHash();
            m_CachedParent = transform.parent;
            if (m_ChildNetworkBehaviours != null && m_ChildNetworkBehaviours.Any(b => b == null || !b.transform.IsChildOf(transform)))
                m_ChildNetworkBehaviours = null;
            NetworkManager nm = NetworkManager;
            bool registered = IsSpawned && nm != null && nm.SpawnManager != null
                && nm.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out NetworkObject spawned) && ReferenceEquals(spawned, this);
            if (registered) return;
            NetworkObjectId = 0;
            IsSpawned = false;
            IsSceneObject = null;
            IsPlayerObject = false;
            Observers = new HashSet<ulong>();
            foreach (NetworkBehaviour b in GetComponentsInChildren<NetworkBehaviour>(true)) b.ResetNetworkState();
        }

        private void OnDestroy()
        {
            NetworkManager nm = NetworkManager;
            if (nm != null && nm.IsListening && !nm.IsServer && IsSpawned && IsSceneObject != true)
            {
                if (!nm.ShutdownInProgress)
                {
                    NetworkLog.LogError("Destroy a spawned NetworkObject on a non-host client is not valid. Call Destroy or Despawn on the server/host instead.");
                    return;
                }
            }
            if (nm != null && nm.SpawnManager != null && nm.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out NetworkObject spawned) && spawned == this)
            {
                nm.SpawnManager.OnDespawnObject(this, false);
            }
        }

        public void Spawn(bool destroyWithScene = false)
        {
            SpawnInternal(destroyWithScene, NetworkManager.ServerClientId, false);
        }

        public void SpawnInternal(bool destroyWithScene, ulong ownerClientId, bool playerObject)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) throw new NotListeningException("NetworkManager is not listening, start a server or host before spawning objects");
            if (!nm.IsServer) throw new NotServerException("Only server can spawn NetworkObjects");
            nm.SpawnManager.SpawnNetworkObjectLocally(this, nm.SpawnManager.GetNetworkObjectId(), IsSceneObject == true, playerObject, ownerClientId, destroyWithScene);
            // Clients that replicate the server's objects get their own copy.
            NetcodeHost.ReplicateSpawn(nm, this);
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned)
            {
                NetworkLog.LogError("Object is not spawned!");
                return;
            }
            NetworkManager.SpawnManager.DespawnObject(this, destroy);
        }

        public bool PassesVisibility(ulong clientId) => CheckObjectVisibility == null || CheckObjectVisibility(clientId);

        // Index of a behaviour in ChildNetworkBehaviours: how RPCs and synchronization name it.
        public ushort GetNetworkBehaviourOrderIndex(NetworkBehaviour instance)
        {
            int index = ChildNetworkBehaviours.IndexOf(instance);
            if (index < 0)
            {
                NetworkLog.LogError("Behaviour index was not found");
                return 0;
            }
            return (ushort)index;
        }

        public NetworkBehaviour GetNetworkBehaviourAtOrderIndex(ushort index)
        {
            if (index >= ChildNetworkBehaviours.Count)
            {
                NetworkLog.LogError("Behaviour index was out of bounds. Did you mess up the order of your NetworkBehaviours?");
                return null;
            }
            return ChildNetworkBehaviours[index];
        }

        public void InvokeBehaviourNetworkSpawn()
        {
            foreach (NetworkBehaviour b in ChildNetworkBehaviours.ToList())
            {
                if (b == null) continue;
                if (b.gameObject.activeInHierarchy)
                {
                    b.InternalOnNetworkSpawn();
                }
                else
                {
                    Debug.LogWarning(b.gameObject.name + " is disabled! Netcode for GameObjects does not support spawning disabled NetworkBehaviours! The " + b.GetType().Name + " component was skipped during spawn!");
                }
            }
            foreach (NetworkBehaviour b in ChildNetworkBehaviours.ToList())
            {
                if (b != null && b.IsSpawned) b.VisibleOnNetworkSpawn();
            }
        }

        public void InvokeBehaviourNetworkDespawn()
        {
            foreach (NetworkBehaviour b in ChildNetworkBehaviours.ToList())
            {
                if (b != null) b.InternalOnNetworkDespawn();
            }
        }

        // Parenting: with AutoObjectParentSync on, Netcode only lets the listening server reparent a
        // spawned object; any other change is put back to the last accepted parent.
        public bool TrySetParent(Transform parent, bool worldPositionStays = true)
        {
            NetworkObject networkObject = parent != null ? parent.GetComponent<NetworkObject>() : null;
            if (parent != null && networkObject == null) return false;
            return TrySetParent(networkObject, worldPositionStays);
        }

        public bool TrySetParent(GameObject parent, bool worldPositionStays = true)
        {
            if (parent == null) return TrySetParent((NetworkObject)null, worldPositionStays);
            NetworkObject networkObject = parent.GetComponent<NetworkObject>();
            return networkObject != null && TrySetParent(networkObject, worldPositionStays);
        }

        public bool TrySetParent(NetworkObject parent, bool worldPositionStays = true)
        {
            if (!AutoObjectParentSync) return false;
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening || !nm.IsServer) return false;
            if (!IsSpawned) return false;
            if (parent != null && !parent.IsSpawned) return false;
            transform.SetParent(parent != null ? parent.transform : null, worldPositionStays);
            OnTransformParentChanged();
            return true;
        }

        // Unity message sent when the transform's parent changes.
        private void OnTransformParentChanged()
        {
            if (!AutoObjectParentSync) return;
            if (transform.parent == m_CachedParent) return;
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening)
            {
                transform.SetParent(m_CachedParent, true);
                Debug.LogException(new NotListeningException("NetworkManager is not listening, start a server or host before reparenting"));
                return;
            }
            if (!nm.IsServer)
            {
                transform.SetParent(m_CachedParent, true);
                Debug.LogException(new NotServerException("Only the server can reparent NetworkObjects"));
                return;
            }
            if (!IsSpawned)
            {
                transform.SetParent(m_CachedParent, true);
                Debug.LogException(new SpawnStateException("NetworkObject can only be reparented after being spawned"));
                return;
            }
            Transform newParent = transform.parent;
            if (newParent != null && newParent.GetComponent<NetworkObject>() == null)
            {
                transform.SetParent(m_CachedParent, true);
                Debug.LogException(new InvalidParentException("Invalid parenting, NetworkObject moved under a non-NetworkObject parent"));
                return;
            }
            // The stub accepts any parent that has a NetworkObject, spawned or not, and only
            // records the change. Netcode also puts back a move under an unspawned NetworkObject
            // with an InvalidParentException, and sends an accepted change to the clients.
            m_CachedParent = newParent;
        }

        // Netcode's per-object synchronization block: a ushort byte count, the NetworkVariables of
        // every child behaviour, then a byte count of behaviours with custom data, each as its
        // ushort order index followed by what its OnSynchronize wrote.
        public void SynchronizeNetworkBehaviours<T>(ref BufferSerializer<T> serializer, ulong targetClientId = 0) where T : IReaderWriter
        {
            if (serializer.IsWriter)
            {
                FastBufferWriter writer = serializer.GetFastBufferWriter();
                int sizePosition = writer.Position;
                writer.WriteValueSafe((ushort)0);
                int start = writer.Position;
                foreach (NetworkBehaviour b in ChildNetworkBehaviours)
                {
                    b.InitializeVariables();
                    b.WriteNetworkVariableData(writer, targetClientId);
                }
                int countPosition = writer.Position;
                writer.WriteValueSafe((byte)0);
                byte count = 0;
                for (ushort i = 0; i < ChildNetworkBehaviours.Count; i++)
                {
                    int before = writer.Position;
                    writer.WriteValueSafe(i);
                    int after = writer.Position;
                    ChildNetworkBehaviours[i].InvokeOnSynchronize(ref serializer);
                    if (writer.Position == after) writer.Seek(before);
                    else count++;
                }
                int end = writer.Position;
                writer.Seek(sizePosition);
                writer.WriteValueSafe((ushort)(end - start));
                writer.Seek(countPosition);
                writer.WriteValueSafe(count);
                writer.Seek(end);
            }
            else
            {
                FastBufferReader reader = serializer.GetFastBufferReader();
                reader.ReadValueSafe(out ushort size);
                foreach (NetworkBehaviour b in ChildNetworkBehaviours)
                {
                    b.InitializeVariables();
                    b.SetNetworkVariableData(reader, targetClientId);
                }
                reader.ReadValueSafe(out byte count);
                for (int i = 0; i < count; i++)
                {
                    reader.ReadValueSafe(out ushort index);
                    NetworkBehaviour b = GetNetworkBehaviourAtOrderIndex(index);
                    if (b == null) throw new OverflowException("NetworkBehaviour index " + index + " out of range during synchronization");
                    b.InvokeOnSynchronize(ref serializer);
                }
            }
        }

        // What the server sends a joining client for this object (internal in Netcode).
        public struct SceneObject
        {
            public uint Hash;
            public ulong NetworkObjectId;
            public ulong OwnerClientId;
            public bool IsPlayerObject;
            public bool IsSceneObject;
            public bool DestroyWithScene;
            public bool HasTransform;
            public Vector3 Position;
            public Quaternion Rotation;
            public int NetworkSceneHandle;
            // Writing side only: the object whose behaviours follow, and who receives it.
            public NetworkObject OwnerObject;
            public ulong TargetClientId;

            public void Serialize(FastBufferWriter writer)
            {
                writer.WriteValueSafe(Hash);
                writer.WriteValueSafe(NetworkObjectId);
                writer.WriteValueSafe(OwnerClientId);
                writer.WriteValueSafe(IsPlayerObject);
                writer.WriteValueSafe(IsSceneObject);
                writer.WriteValueSafe(DestroyWithScene);
                writer.WriteValueSafe(NetworkSceneHandle);
                writer.WriteValueSafe(HasTransform);
                if (HasTransform)
                {
                    writer.WriteUnmanagedSafe(Position);
                    writer.WriteUnmanagedSafe(Rotation);
                }
                var serializer = new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(writer));
                OwnerObject.SynchronizeNetworkBehaviours(ref serializer, TargetClientId);
            }

            public void Deserialize(FastBufferReader reader)
            {
                reader.ReadValueSafe(out Hash);
                reader.ReadValueSafe(out NetworkObjectId);
                reader.ReadValueSafe(out OwnerClientId);
                reader.ReadValueSafe(out IsPlayerObject);
                reader.ReadValueSafe(out IsSceneObject);
                reader.ReadValueSafe(out DestroyWithScene);
                reader.ReadValueSafe(out NetworkSceneHandle);
                reader.ReadValueSafe(out HasTransform);
                if (HasTransform)
                {
                    Position = reader.ReadUnmanagedSafe<Vector3>();
                    Rotation = reader.ReadUnmanagedSafe<Quaternion>();
                }
            }
        }

        public SceneObject GetMessageSceneObject(ulong targetClientId) => new SceneObject
        {
            Hash = PrefabGlobalObjectIdHash != 0 ? PrefabGlobalObjectIdHash : EnsureGlobalObjectIdHash(),
            NetworkObjectId = NetworkObjectId,
            OwnerClientId = OwnerClientId,
            IsPlayerObject = IsPlayerObject,
            IsSceneObject = IsSceneObject == true,
            DestroyWithScene = DestroyWithScene,
            HasTransform = true,
            Position = transform.position,
            Rotation = transform.rotation,
            NetworkSceneHandle = gameObject.scene.handle,
            OwnerObject = this,
            TargetClientId = targetClientId
        };

        // Client side of the scene synchronization: creates (or finds) the object the record names,
        // reads its behaviours' data and spawns it locally. Returns null when the object can't be
        // created; its data is then skipped.
        public static NetworkObject AddSceneObject(in SceneObject sceneObject, FastBufferReader reader, NetworkManager networkManager, bool invokedByMessage = false)
        {
            NetworkObject networkObject = networkManager.SpawnManager.CreateLocalNetworkObject(sceneObject);
            if (networkObject == null)
            {
                NetworkLog.LogError("Failed to spawn NetworkObject for Hash " + sceneObject.Hash + ".");
                try
                {
                    reader.ReadValueSafe(out ushort length);
                    reader.Seek(reader.Position + length);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                return null;
            }
            var bufferSerializer = new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(reader));
            networkObject.SynchronizeNetworkBehaviours(ref bufferSerializer, networkManager.LocalClientId);
            networkManager.SpawnManager.SpawnNetworkObjectLocally(networkObject, sceneObject.NetworkObjectId, sceneObject.IsSceneObject, sceneObject.IsPlayerObject, sceneObject.OwnerClientId, sceneObject.DestroyWithScene);
            return networkObject;
        }
    }

    public class InvalidParentException : Exception
    {
        public InvalidParentException() { }
        public InvalidParentException(string message) : base(message) { }
    }

    // A network-serializable reference to a spawned NetworkObject, by id.
    public struct NetworkObjectReference : IEquatable<NetworkObjectReference>
    {
        private ulong m_NetworkObjectId;

        public ulong NetworkObjectId
        {
            get => m_NetworkObjectId;
            internal set => m_NetworkObjectId = value;
        }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            m_NetworkObjectId = networkObject.NetworkObjectId;
        }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = Resolve(this, networkManager);
            return networkObject != null;
        }

        private static NetworkObject Resolve(NetworkObjectReference reference, NetworkManager networkManager = null)
        {
            networkManager = networkManager ?? NetworkManager.Singleton;
            if (networkManager == null || networkManager.SpawnManager == null) return null;
            networkManager.SpawnManager.SpawnedObjects.TryGetValue(reference.m_NetworkObjectId, out NetworkObject networkObject);
            return networkObject;
        }

        public bool Equals(NetworkObjectReference other) => m_NetworkObjectId == other.m_NetworkObjectId;
        public override bool Equals(object obj) => obj is NetworkObjectReference other && Equals(other);
        public override int GetHashCode() => m_NetworkObjectId.GetHashCode();

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
    }
}
