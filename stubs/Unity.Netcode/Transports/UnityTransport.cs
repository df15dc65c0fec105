// Stand-in for Unity Netcode for GameObjects: Unity.Netcode.Transports.UTP.UnityTransport, the UDP
// transport, here an in-process link to the peers of this process (see NetcodeHost). The server side
// keeps one connection per client, by transport id.
using System.Collections.Generic;

namespace Unity.Netcode.Transports.UTP
{
    public partial class UnityTransport : NetworkTransport
    {
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };
        public int MaxPacketQueueSize = 128;
        public int DisconnectTimeoutMS = 30000;

        private NetworkManager m_NetworkManager;
        private bool m_Server;
        private bool m_Client;
        public readonly HashSet<ulong> Connections = new HashSet<ulong>();

        public override void Initialize(NetworkManager networkManager = null)
        {
            m_NetworkManager = networkManager;
        }

        public override bool StartServer()
        {
            m_Server = true;
            Connections.Clear();
            return true;
        }

        // Succeeds when a server listens in this process.
        public override bool StartClient()
        {
            m_Client = NetcodeHost.Server != null && NetcodeHost.Server.IsListening;
            return m_Client;
        }

        // Server side: drops the connection at transport level. The client learns it at once; the
        // server's NetworkManager is not told (Netcode calls this itself from DisconnectClient).
        public override void DisconnectRemoteClient(ulong clientId)
        {
            if (!m_Server || !Connections.Remove(clientId)) return;
            NetcodeHost.TransportDisconnected(m_NetworkManager, clientId);
        }

        public override void Shutdown()
        {
            m_Server = false;
            m_Client = false;
            Connections.Clear();
        }
    }
}
