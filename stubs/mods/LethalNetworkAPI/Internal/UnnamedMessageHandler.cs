// Stand-in for the LethalNetworkAPI mod (not the mod itself), its 3.4 build: the message handler
// of a network session. The host connects the variables that exist when its session starts, and
// sends a joining player the client list and, for each of its variables, the owners and an
// Initialize message that connects the player's variable of the same identifier.
// The faults: a variable created later in the session (a LethalIntelligence Masked spawning) is
// never connected, on the host or on a player; and an Initialize or owner list reaching a player
// who has not created that variable yet fails with KeyNotFoundException.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;

namespace LethalNetworkAPI.Internal
{
    public enum EMessageType
    {
        Variable = 4,
        OwnershipUpdate = 36,
        Initialize = 68,
        UpdateClientList = 128
    }

    public class UnnamedMessageHandler
    {
        internal const string MessageName = "LethalNetworkAPI";
        private static readonly Dictionary<NetworkManager, UnnamedMessageHandler> Handlers = new Dictionary<NetworkManager, UnnamedMessageHandler>();
        private static readonly Dictionary<string, LNetworkVariableBase> Variables = new Dictionary<string, LNetworkVariableBase>();

        // Every network variable checks its value for changes when this is raised.
        public static event Action VariableCheck;

        // The handler of the local session.
        public static UnnamedMessageHandler Instance =>
            NetworkManager.Singleton != null && Handlers.TryGetValue(NetworkManager.Singleton, out UnnamedMessageHandler handler) ? handler : null;

        // Every network variable of this game, by identifier.
        public static Dictionary<string, LNetworkVariableBase> LNetworkVariables => Variables;

        public NetworkManager NetworkManager { get; }
        // The connected client ids, as the host last sent them.
        public ulong[] ClientList { get; private set; } = new ulong[0];

        private UnnamedMessageHandler(NetworkManager networkManager)
        {
            NetworkManager = networkManager;
            networkManager.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, OnMessage);
            networkManager.OnClientConnectedCallback += OnClientConnected;
        }

        internal static void Start(NetworkManager networkManager)
        {
            foreach (NetworkManager gone in Handlers.Keys.Where(k => k == null).ToList()) Handlers.Remove(gone);
            if (Handlers.TryGetValue(networkManager, out UnnamedMessageHandler previous))
                networkManager.OnClientConnectedCallback -= previous.OnClientConnected;
            Handlers[networkManager] = new UnnamedMessageHandler(networkManager);
        }

        public void CheckVariablesForChanges()
        {
            VariableCheck?.Invoke();
        }

        private void OnClientConnected(ulong clientId)
        {
            if (!NetworkManager.IsServer) return;
            if (clientId == NetworkManager.ServerClientId)
            {
                // The session starts: the variables created so far are connected, and only those.
                foreach (LNetworkVariableBase variable in Variables.Values.ToList()) variable.UpdateConnectionStatus(true);
                return;
            }
            ulong[] ids = NetworkManager.ConnectedClientsIds.ToArray();
            foreach (ulong id in ids)
            {
                if (id != NetworkManager.ServerClientId) SendMessage(id, null, EMessageType.UpdateClientList, ids);
            }
            foreach (LNetworkVariableBase variable in Variables.Values.ToList())
            {
                if (variable.WritePerms == LNetworkVariableWritePerms.Owner)
                    SendMessage(clientId, variable.Identifier, EMessageType.OwnershipUpdate, variable.OwnerClients);
                SendMessage(clientId, variable.Identifier, EMessageType.Initialize, null);
            }
        }

        // A changed value: from the host to every player, from a player to the host, which passes
        // it on to the other players.
        internal void SendVariable(string identifier, byte[] data)
        {
            if (NetworkManager.IsServer)
            {
                foreach (ulong id in NetworkManager.ConnectedClientsIds.ToList())
                {
                    if (id != NetworkManager.ServerClientId) SendMessage(id, identifier, EMessageType.Variable, data);
                }
            }
            else
            {
                SendMessage(NetworkManager.ServerClientId, identifier, EMessageType.Variable, data, ClientList);
            }
        }

        // Message: identifier, type, data (0 none, 1 ulong[], 2 bytes), then the clients it is for.
        public void SendMessage(ulong clientId, string identifier, EMessageType messageType, object data, ulong[] targetClients = null)
        {
            var writer = new FastBufferWriter(256, Allocator.Temp, 65536);
            using (writer)
            {
                writer.WriteValueSafe(identifier ?? "");
                writer.WriteValueSafe((int)messageType);
                if (data is ulong[] ids)
                {
                    writer.WriteByteSafe(1);
                    writer.WriteValueSafe(ids);
                }
                else if (data is byte[] bytes)
                {
                    writer.WriteByteSafe(2);
                    writer.WriteValueSafe(bytes);
                }
                else
                {
                    writer.WriteByteSafe(0);
                }
                writer.WriteValueSafe(targetClients ?? new ulong[0]);
                NetworkManager.CustomMessagingManager.SendNamedMessage(MessageName, clientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        private void OnMessage(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string identifier);
            reader.ReadValueSafe(out int messageType);
            reader.ReadByteSafe(out byte kind);
            object data = null;
            if (kind == 1)
            {
                reader.ReadValueSafe(out ulong[] ids);
                data = ids;
            }
            else if (kind == 2)
            {
                reader.ReadValueSafe(out byte[] bytes);
                data = bytes;
            }
            reader.ReadValueSafe(out ulong[] targetClients);
            HandleMessage(senderClientId, identifier.Length == 0 ? null : identifier, (EMessageType)messageType, data, targetClients);
        }

        public void HandleMessage(ulong clientId, string identifier, EMessageType messageType, object data, ulong[] targetClients)
        {
            switch (messageType)
            {
                case EMessageType.UpdateClientList:
                    ClientList = (ulong[])data;
                    break;
                case EMessageType.Initialize:
                    Variables[identifier].UpdateConnectionStatus(true);
                    break;
                case EMessageType.OwnershipUpdate:
                    Variables[identifier].OwnerClients = (ulong[])data;
                    break;
                case EMessageType.Variable:
                    Variables[identifier].ReceiveValue((byte[])data);
                    if (NetworkManager.IsServer && targetClients != null)
                    {
                        foreach (ulong id in targetClients)
                        {
                            if (id != clientId && id != NetworkManager.ServerClientId) SendMessage(id, identifier, messageType, data);
                        }
                    }
                    break;
            }
        }
    }
}
