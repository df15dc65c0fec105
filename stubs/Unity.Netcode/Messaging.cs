// Stand-in for Unity Netcode for GameObjects: CustomMessagingManager (named messages, delivered
// in-process to the handler the target peer registered under that name) and the deferred-message
// manager (messages for an object that has not spawned yet wait SpawnTimeout seconds).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager m_NetworkManager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> m_NamedMessageHandlers = new Dictionary<string, HandleNamedMessageDelegate>();

        public CustomMessagingManager(NetworkManager networkManager)
        {
            m_NetworkManager = networkManager;
        }

        // A second registration under the same name replaces the first.
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            if (string.IsNullOrEmpty(name))
            {
                NetworkLog.LogError("A named message handler cannot have a null or empty name");
                return;
            }
            m_NamedMessageHandlers[name] = callback;
        }

        public void UnregisterNamedMessageHandler(string name)
        {
            if (name != null) m_NamedMessageHandlers.Remove(name);
        }

        // Sends to one peer: the server (ServerClientId) from a client, any connected client from
        // the server; a host sending to itself gets the message at once.
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            CheckSize(messageStream, networkDelivery);
            byte[] payload = messageStream.ToArray();
            // A host sending to itself gets a reader over a copy of the bytes here. Netcode hands
            // the handler a reader over the writer's own memory, created with Allocator.None.
            if (m_NetworkManager.IsHost && clientId == m_NetworkManager.LocalClientId)
            {
                InvokeNamedMessage(messageName, m_NetworkManager.LocalClientId, payload);
                return;
            }
            if (!m_NetworkManager.IsServer && clientId != NetworkManager.ServerClientId)
                throw new ArgumentException("Clients may only send messages to ServerClientId");
            NetcodeHost.DeliverNamedMessage(m_NetworkManager, clientId, messageName, payload);
        }

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (clientIds == null) throw new ArgumentNullException(nameof(clientIds), "You must pass in a valid clientId List");
            if (!m_NetworkManager.IsServer) throw new InvalidOperationException("Can not send named messages to multiple users as a client");
            foreach (ulong clientId in clientIds.ToList()) SendNamedMessage(messageName, clientId, messageStream, networkDelivery);
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            SendNamedMessage(messageName, m_NetworkManager.ConnectedClientsIds, messageStream, networkDelivery);

        private static void CheckSize(FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            if (networkDelivery != NetworkDelivery.ReliableFragmentedSequenced && messageStream.Length > NetworkManager.NonFragmentedMessageMaxSize)
                throw new OverflowException("Given message size (" + messageStream.Length + " bytes) is greater than the maximum allowed for the selected delivery method (" + NetworkManager.NonFragmentedMessageMaxSize + " bytes). Try using ReliableFragmentedSequenced delivery method instead.");
        }

        // Receiving side: the handler gets its own reader over a copy of the bytes. A message with
        // no handler under its name is dropped.
        public void InvokeNamedMessage(string messageName, ulong sender, byte[] payload)
        {
            if (!m_NamedMessageHandlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler) || handler == null) return;
            var reader = new FastBufferReader(payload, Unity.Collections.Allocator.Temp);
            try
            {
                NetcodeHost.RunAs(m_NetworkManager, () => handler(sender, reader));
            }
            catch (Exception e)
            {
                // Netcode's message loop logs a failing handler and goes on.
                Debug.LogException(e);
            }
            finally
            {
                reader.Dispose();
            }
        }
    }

    public interface IDeferredNetworkMessageManager
    {
        public enum TriggerType
        {
            OnSpawn,
            OnAddPrefab,
            OnNextFrame
        }

        void CleanupStaleTriggers();
    }

    // Messages that arrived before what they need (an object id, a prefab hash, the next frame):
    // kept under that trigger until it fires, or dropped with Netcode's warning once their expiry
    // (arrival + SpawnTimeout) has passed.
    public class DeferredMessageManager : IDeferredNetworkMessageManager
    {
        /// <summary>
        /// Each deferred message is held as an Action to run. Netcode's TriggerInfo instead keeps a
        /// copy of the message's reader, with its header and sender, and passes these back to the
        /// message manager when the trigger fires.
        /// </summary>
        public struct TriggerInfo
        {
            public float Expiry;
            public List<Action> TriggerData;
        }

        protected readonly Dictionary<IDeferredNetworkMessageManager.TriggerType, Dictionary<ulong, TriggerInfo>> m_Triggers =
            new Dictionary<IDeferredNetworkMessageManager.TriggerType, Dictionary<ulong, TriggerInfo>>();
        private readonly NetworkManager m_NetworkManager;

        public DeferredMessageManager(NetworkManager networkManager)
        {
            m_NetworkManager = networkManager;
        }

        /// <summary>
        /// This takes a ready-made callback instead of Netcode's reader and network context, so
        /// deferring a message here copies no message bytes.
        /// </summary>
        public virtual void DeferMessage(IDeferredNetworkMessageManager.TriggerType trigger, ulong key, Action message)
        {
            if (!m_Triggers.TryGetValue(trigger, out Dictionary<ulong, TriggerInfo> triggers))
            {
                triggers = new Dictionary<ulong, TriggerInfo>();
                m_Triggers[trigger] = triggers;
            }
            if (!triggers.TryGetValue(key, out TriggerInfo info))
            {
                info = new TriggerInfo
                {
                    Expiry = Time.realtimeSinceStartup + m_NetworkManager.NetworkConfig.SpawnTimeout,
                    TriggerData = new List<Action>()
                };
                triggers[key] = info;
            }
            info.TriggerData.Add(message);
        }

        public virtual void CleanupStaleTriggers()
        {
            float now = Time.realtimeSinceStartup;
            foreach (KeyValuePair<IDeferredNetworkMessageManager.TriggerType, Dictionary<ulong, TriggerInfo>> byType in m_Triggers)
            {
                var stale = new List<ulong>();
                foreach (KeyValuePair<ulong, TriggerInfo> entry in byType.Value)
                {
                    if (entry.Value.Expiry < now)
                    {
                        stale.Add(entry.Key);
                        PurgeTrigger(byType.Key, entry.Key, entry.Value);
                    }
                }
                foreach (ulong key in stale) byType.Value.Remove(key);
            }
        }

        /// <summary>
        /// This only logs. Netcode's purge also disposes the readers it stored for the trigger.
        /// </summary>
        protected virtual void PurgeTrigger(IDeferredNetworkMessageManager.TriggerType triggerType, ulong key, TriggerInfo triggerInfo)
        {
            NetworkLog.LogWarning("Deferred messages were received for a trigger of type " + triggerType + " with key " + key
                + ", but that trigger was not received within within " + m_NetworkManager.NetworkConfig.SpawnTimeout + " second(s).");
        }

        public virtual void ProcessTriggers(IDeferredNetworkMessageManager.TriggerType trigger, ulong key)
        {
            if (!m_Triggers.TryGetValue(trigger, out Dictionary<ulong, TriggerInfo> triggers)) return;
            if (!triggers.TryGetValue(key, out TriggerInfo info)) return;
            triggers.Remove(key);
            foreach (Action message in info.TriggerData)
            {
                try { message(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // Every message waiting for the next frame runs now.
        public void ProcessNextFrame()
        {
            if (!m_Triggers.TryGetValue(IDeferredNetworkMessageManager.TriggerType.OnNextFrame, out Dictionary<ulong, TriggerInfo> triggers)) return;
            foreach (ulong key in triggers.Keys.ToList()) ProcessTriggers(IDeferredNetworkMessageManager.TriggerType.OnNextFrame, key);
        }
    }
}
