// Stand-in for Unity Netcode for GameObjects: NetworkBehaviour (spawn state, network properties,
// NetworkVariables, the RPC machinery that Netcode's code generator targets), RPC attributes and
// parameters, NetworkBehaviourReference, NetworkVariableBase and NetworkVariable<T>.
//
// An RPC is written the way Netcode's code generator writes it (a stand-in does this by hand):
//     [ServerRpc] public void FooServerRpc(int x)
//     {
//         NetworkManager nm = NetworkManager;
//         if (nm == null || !nm.IsListening) return;
//         if (__rpc_exec_stage != __RpcExecStage.Server && (nm.IsClient || nm.IsHost))
//         {
//             // RequireOwnership: a non-owner gets Debug.LogError("Only the owner can invoke a
//             // ServerRpc that requires ownership!") and returns.
//             ServerRpcParams p = default;
//             FastBufferWriter w = __beginSendServerRpc(FooId, p, RpcDelivery.Reliable);
//             w.WriteValueSafe(in x);
//             __endSendServerRpc(ref w, FooId, p, RpcDelivery.Reliable);
//         }
//         if (__rpc_exec_stage != __RpcExecStage.Server || !(nm.IsServer || nm.IsHost)) return;
//         __rpc_exec_stage = __RpcExecStage.Send;
//         ...body...
//     }
//     static void __rpc_handler_FooId(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
//     {
//         reader.ReadValueSafe(out int x);
//         target.__rpc_exec_stage = __RpcExecStage.Server;
//         ((MyType)target).FooServerRpc(x);
//         target.__rpc_exec_stage = __RpcExecStage.Send;
//     }
//     protected override void __initializeRpcs() { __registerRpc(FooId, __rpc_handler_FooId, "FooServerRpc"); base.__initializeRpcs(); }
// A ClientRpc is the same with __beginSendClientRpc/__endSendClientRpc and __RpcExecStage.Client.
// Delivery is in-process (see NetcodeHost).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    public enum __RpcExecStage
    {
        None = 0,
        Send = 0,
        Server = 1,
        Execute = 1,
        Client = 2
    }

    public enum RpcDelivery
    {
        Reliable = 0,
        Unreliable
    }

    public abstract class RpcAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : RpcAttribute
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : RpcAttribute
    {
    }

    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public struct ClientRpcSendParams
    {
        public IReadOnlyList<ulong> TargetClientIds;
    }

    public struct ClientRpcParams
    {
        public ClientRpcSendParams Send;
    }

    public struct __RpcParams
    {
        public ServerRpcParams Server;
        public ClientRpcParams Client;
    }

    public abstract partial class NetworkBehaviour : MonoBehaviour
    {
        public delegate void RpcReceiveHandler(NetworkBehaviour behaviour, FastBufferReader reader, __RpcParams parameters);

        // RPC handlers by concrete type, filled by __initializeRpcs the first time a behaviour of
        // that type initializes its variables.
        public static readonly Dictionary<Type, Dictionary<uint, RpcReceiveHandler>> __rpc_func_table = new Dictionary<Type, Dictionary<uint, RpcReceiveHandler>>();
        public static readonly Dictionary<Type, Dictionary<uint, string>> __rpc_name_table = new Dictionary<Type, Dictionary<uint, string>>();

        [NonSerialized] public __RpcExecStage __rpc_exec_stage = __RpcExecStage.Send;
        [NonSerialized] public List<NetworkVariableBase> NetworkVariableFields = new List<NetworkVariableBase>();
        [NonSerialized] private bool m_VarInit;
        [NonSerialized] private NetworkObject m_NetworkObject;

        [field: NonSerialized] public bool IsSpawned { get; internal set; }
        // Copied from the NetworkObject when this behaviour spawns (UpdateNetworkProperties): a
        // behaviour skipped at spawn keeps 0.
        [field: NonSerialized] public ulong NetworkObjectId { get; internal set; }
        [field: NonSerialized] public ulong OwnerClientId { get; internal set; }
        [field: NonSerialized] public ushort NetworkBehaviourId { get; internal set; }

        public NetworkManager NetworkManager
        {
            get
            {
                NetworkObject no = m_NetworkObject != null ? m_NetworkObject : GetComponentInParent<NetworkObject>(true);
                return no != null ? no.NetworkManager : NetworkManager.Singleton;
            }
        }

        // What the peer running this code is, read live from its NetworkManager.
        public bool IsServer => IsRunning && NetworkManager.IsServer;
        public bool IsClient => IsRunning && NetworkManager.IsClient;
        public bool IsOwner => HasNetworkObject && NetworkObject.IsOwner;
        private bool IsRunning => NetworkManager != null && NetworkManager.IsListening;

        public bool HasNetworkObject => (m_NetworkObject != null ? m_NetworkObject : GetComponentInParent<NetworkObject>(true)) != null;

        public NetworkObject NetworkObject
        {
            get
            {
                if (m_NetworkObject != null) return m_NetworkObject;
                m_NetworkObject = GetComponentInParent<NetworkObject>(true);
                if (m_NetworkObject == null && (NetworkManager.Singleton == null || !NetworkManager.Singleton.ShutdownInProgress))
                    NetworkLog.LogWarning("Could not get NetworkObject for the NetworkBehaviour. Are you missing a NetworkObject component?");
                return m_NetworkObject;
            }
        }

        public virtual void OnNetworkSpawn() { }

        public virtual void OnNetworkDespawn() { }

        // Custom data sent with the object to a joining client (both directions: see IsReader).
        protected virtual void OnSynchronize<T>(ref BufferSerializer<T> serializer) where T : IReaderWriter { }

        public void InvokeOnSynchronize<T>(ref BufferSerializer<T> serializer) where T : IReaderWriter => OnSynchronize(ref serializer);

        public virtual void OnDestroy()
        {
            InitializeVariables();
            foreach (NetworkVariableBase variable in NetworkVariableFields) variable.Dispose();
        }

        // Forgets a spawn state copied from another object by Instantiate.
        public void ResetNetworkState()
        {
            IsSpawned = false;
            NetworkObjectId = 0;
            OwnerClientId = 0;
            NetworkBehaviourId = 0;
            m_NetworkObject = null;
            m_VarInit = false;
            NetworkVariableFields = new List<NetworkVariableBase>();
            __rpc_exec_stage = __RpcExecStage.Send;
        }

        public void UpdateNetworkProperties()
        {
            NetworkObject no = m_NetworkObject != null ? m_NetworkObject : GetComponentInParent<NetworkObject>(true);
            m_NetworkObject = no;
            if (no != null)
            {
                NetworkObjectId = no.NetworkObjectId;
                OwnerClientId = no.OwnerClientId;
                int index = no.ChildNetworkBehaviours.IndexOf(this);
                NetworkBehaviourId = index < 0 ? (ushort)0 : (ushort)index;
            }
            else
            {
                NetworkObjectId = 0;
                OwnerClientId = 0;
                NetworkBehaviourId = 0;
            }
        }

        public void InternalOnNetworkSpawn()
        {
            IsSpawned = true;
            InitializeVariables();
            UpdateNetworkProperties();
        }

        public void VisibleOnNetworkSpawn()
        {
            try { OnNetworkSpawn(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        public void InternalOnNetworkDespawn()
        {
            IsSpawned = false;
            UpdateNetworkProperties();
            try { OnNetworkDespawn(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // Registers this type's RPC handlers once, then gathers the NetworkVariable fields (sorted
        // by name, as Netcode does).
        public void InitializeVariables()
        {
            if (m_VarInit) return;
            m_VarInit = true;
            if (!__rpc_func_table.ContainsKey(GetType()))
            {
                __rpc_func_table[GetType()] = new Dictionary<uint, RpcReceiveHandler>();
                __rpc_name_table[GetType()] = new Dictionary<uint, string>();
                __initializeRpcs();
            }
            __initializeVariables();
            NetworkVariableFields = new List<NetworkVariableBase>();
            var fields = new List<FieldInfo>();
            for (Type t = GetType(); t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
                fields.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            foreach (FieldInfo field in fields.OrderBy(f => f.Name, StringComparer.Ordinal))
            {
                if (!typeof(NetworkVariableBase).IsAssignableFrom(field.FieldType)) continue;
                var instance = (NetworkVariableBase)field.GetValue(this);
                if (instance == null) throw new Exception(GetType().FullName + "." + field.Name + " cannot be null. All NetworkVariableBase instances must be initialized.");
                instance.Initialize(this);
                instance.Name = field.Name;
                NetworkVariableFields.Add(instance);
            }
        }

        protected virtual void __initializeVariables() { }

        protected virtual void __initializeRpcs() { }

        protected void __registerRpc(uint hash, RpcReceiveHandler handler, string rpcMethodName)
        {
            __rpc_func_table[GetType()][hash] = handler;
            __rpc_name_table[GetType()][hash] = rpcMethodName;
        }

        public void WriteNetworkVariableData(FastBufferWriter writer, ulong targetClientId)
        {
            foreach (NetworkVariableBase variable in NetworkVariableFields) variable.WriteField(writer);
        }

        public void SetNetworkVariableData(FastBufferReader reader, ulong clientId)
        {
            foreach (NetworkVariableBase variable in NetworkVariableFields) variable.ReadField(reader);
        }

        // --- RPCs -------------------------------------------------------------------------------

        protected FastBufferWriter __beginSendServerRpc(uint rpcMethodId, ServerRpcParams serverRpcParams, RpcDelivery rpcDelivery) =>
            new FastBufferWriter(NetworkManager.NonFragmentedMessageMaxSize, Unity.Collections.Allocator.Temp, 64000);

        // The server runs the RPC on its own object of that id: at once on a host, or through the
        // in-process link for a client (deferred until the object spawns there, if it hasn't).
        protected void __endSendServerRpc(ref FastBufferWriter bufferWriter, uint rpcMethodId, ServerRpcParams serverRpcParams, RpcDelivery rpcDelivery)
        {
            NetworkManager nm = NetworkManager;
            byte[] payload = bufferWriter.ToArray();
            bufferWriter.Dispose();
            var rpcParams = new __RpcParams { Server = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = nm.LocalClientId } } };
            if (nm.IsServer)
            {
                if (!nm.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out NetworkObject target))
                    throw new InvalidOperationException("An RPC called on a NetworkObject that is not in the spawned objects list. Please make sure the NetworkObject is spawned before calling RPCs.");
                InvokeRpc(nm, target, NetworkBehaviourId, rpcMethodId, payload, rpcParams);
                return;
            }
            NetcodeHost.SendServerRpc(nm, NetworkObjectId, NetworkBehaviourId, rpcMethodId, payload, rpcParams);
        }

        protected FastBufferWriter __beginSendClientRpc(uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery) =>
            new FastBufferWriter(NetworkManager.NonFragmentedMessageMaxSize, Unity.Collections.Allocator.Temp, 64000);

        // Sent to the target clients (all observers by default): the host runs it at once, every
        // other client peer through the in-process link.
        protected void __endSendClientRpc(ref FastBufferWriter bufferWriter, uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery)
        {
            NetworkManager nm = NetworkManager;
            byte[] payload = bufferWriter.ToArray();
            bufferWriter.Dispose();
            NetworkObject no = m_NetworkObject != null ? m_NetworkObject : GetComponentInParent<NetworkObject>(true);
            if (no == null) return;
            IEnumerable<ulong> targets = clientRpcParams.Send.TargetClientIds != null
                ? clientRpcParams.Send.TargetClientIds.Where(id => no.Observers.Contains(id)).ToList()
                : no.Observers.ToList();
            var rpcParams = new __RpcParams { Client = clientRpcParams };
            foreach (ulong clientId in targets)
            {
                if (clientId == nm.LocalClientId)
                {
                    if (nm.IsHost) InvokeRpc(nm, no, NetworkBehaviourId, rpcMethodId, payload, rpcParams);
                    continue;
                }
                NetcodeHost.SendClientRpc(nm, clientId, NetworkObjectId, NetworkBehaviourId, rpcMethodId, payload, rpcParams);
            }
        }

        // Runs a received RPC on a peer's object: its handler from the current table of the
        // behaviour's type (an id missing there is dropped, as Netcode does), with that peer as
        // NetworkManager.Singleton. A host running its own RPC lets an exception through to the
        // caller; a remote one is logged by the message loop.
        public static void InvokeRpc(NetworkManager peer, NetworkObject target, ushort behaviourId, uint rpcMethodId, byte[] payload, __RpcParams rpcParams, bool remote = false)
        {
            if (remote)
            {
                try { InvokeRpc(peer, target, behaviourId, rpcMethodId, payload, rpcParams); }
                catch (Exception e) { Debug.LogException(e); }
                return;
            }
            NetworkBehaviour behaviour = target.GetNetworkBehaviourAtOrderIndex(behaviourId);
            if (behaviour == null) return;
            behaviour.InitializeVariables();
            if (!__rpc_func_table.TryGetValue(behaviour.GetType(), out Dictionary<uint, RpcReceiveHandler> table)
                || !table.TryGetValue(rpcMethodId, out RpcReceiveHandler handler)) return;
            var reader = new FastBufferReader(payload, Unity.Collections.Allocator.Temp);
            try
            {
                NetcodeHost.RunAs(peer, () => handler(behaviour, reader, rpcParams));
            }
            finally
            {
                reader.Dispose();
            }
        }
    }

    // A network-serializable reference to a NetworkBehaviour: its object's id and its order index.
    public struct NetworkBehaviourReference : IEquatable<NetworkBehaviourReference>
    {
        private NetworkObjectReference m_NetworkObjectReference;
        private ushort m_NetworkBehaviourId;

        public NetworkBehaviourReference(NetworkBehaviour networkBehaviour)
        {
            if (networkBehaviour == null) throw new ArgumentNullException(nameof(networkBehaviour));
            if (networkBehaviour.NetworkObject == null) throw new ArgumentException("Cannot create NetworkBehaviourReference from NetworkBehaviour without a NetworkObject.");
            m_NetworkObjectReference = networkBehaviour.NetworkObject;
            m_NetworkBehaviourId = networkBehaviour.NetworkObject.GetNetworkBehaviourOrderIndex(networkBehaviour);
        }

        public bool TryGet<T>(out T networkBehaviour, NetworkManager networkManager = null) where T : NetworkBehaviour
        {
            networkBehaviour = GetInternal(this, networkManager) as T;
            return networkBehaviour != null;
        }

        private static NetworkBehaviour GetInternal(NetworkBehaviourReference reference, NetworkManager networkManager = null)
        {
            if (reference.m_NetworkObjectReference.TryGet(out NetworkObject networkObject, networkManager))
                return networkObject.GetNetworkBehaviourAtOrderIndex(reference.m_NetworkBehaviourId);
            return null;
        }

        public bool Equals(NetworkBehaviourReference other) =>
            m_NetworkObjectReference.Equals(other.m_NetworkObjectReference) && m_NetworkBehaviourId == other.m_NetworkBehaviourId;
        public override bool Equals(object obj) => obj is NetworkBehaviourReference other && Equals(other);
        public override int GetHashCode() => m_NetworkObjectReference.GetHashCode() * 397 ^ m_NetworkBehaviourId;
    }

    public abstract class NetworkVariableBase : IDisposable
    {
        public string Name { get; internal set; }
        protected NetworkBehaviour m_NetworkBehaviour;

        public void Initialize(NetworkBehaviour networkBehaviour) => m_NetworkBehaviour = networkBehaviour;
        public abstract void WriteField(FastBufferWriter writer);
        public abstract void ReadField(FastBufferReader reader);
        public virtual void Dispose() { }
    }

    public class NetworkVariable<T> : NetworkVariableBase where T : unmanaged
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;

        private T m_InternalValue;

        public NetworkVariable(T value = default) { m_InternalValue = value; }

        public T Value
        {
            get => m_InternalValue;
            set
            {
                if (Equals(m_InternalValue, value)) return;
                T previous = m_InternalValue;
                m_InternalValue = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }

        public override void WriteField(FastBufferWriter writer) => writer.WriteUnmanagedSafe(m_InternalValue);

        public override void ReadField(FastBufferReader reader)
        {
            T previous = m_InternalValue;
            m_InternalValue = reader.ReadUnmanagedSafe<T>();
            if (!Equals(previous, m_InternalValue)) OnValueChanged?.Invoke(previous, m_InternalValue);
        }
    }
}
