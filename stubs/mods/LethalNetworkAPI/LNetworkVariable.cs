// Stand-in for the LethalNetworkAPI mod (not the mod itself): a network variable, shared by
// identifier between the host and the players. It registers itself with the message handler when
// created; until its session connects it, a write is refused with an error.
using System;
using LethalNetworkAPI.Internal;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LethalNetworkAPI
{
    public enum LNetworkVariableWritePerms
    {
        Server,
        Owner,
        Everyone
    }

    public sealed class LNetworkVariable<T> : LNetworkVariableBase, IDisposable where T : unmanaged
    {
        private T _value;
        private T _sent;
        private bool _isConnected;

        public LNetworkVariable(string identifier, T defaultValue = default, LNetworkVariableWritePerms writePerms = LNetworkVariableWritePerms.Server)
            : base(identifier, writePerms)
        {
            _value = _sent = defaultValue;
            UnnamedMessageHandler.LNetworkVariables[identifier] = this;
            UnnamedMessageHandler.VariableCheck += CheckForChanges;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (!_isConnected)
                {
                    Debug.LogError("[LethalNetworkAPI] The variable \"" + Identifier + "\" cannot be modified while disconnected.");
                    return;
                }
                if (!CanWrite())
                {
                    Debug.LogError("[LethalNetworkAPI] Insufficient write permissions for the variable \"" + Identifier + "\".");
                    return;
                }
                _value = value;
            }
        }

        private bool CanWrite()
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null) return false;
            switch (WritePerms)
            {
                case LNetworkVariableWritePerms.Server: return manager.IsServer;
                case LNetworkVariableWritePerms.Owner: return manager.IsServer || Array.IndexOf(OwnerClients, manager.LocalClientId) >= 0;
                default: return true;
            }
        }

        internal override void UpdateConnectionStatus(bool connected) => _isConnected = connected;

        private void CheckForChanges()
        {
            if (!_isConnected || _value.Equals(_sent)) return;
            UnnamedMessageHandler handler = UnnamedMessageHandler.Instance;
            if (handler == null) return;
            _sent = _value;
            handler.SendVariable(Identifier, FastBufferWriter.BytesOf(_value));
        }

        internal override void ReceiveValue(byte[] data)
        {
            if (!_isConnected) return;
            var reader = new FastBufferReader(data, Allocator.Temp);
            using (reader)
            {
                _value = _sent = reader.ReadUnmanagedSafe<T>();
            }
        }

        public void Dispose()
        {
            UnnamedMessageHandler.VariableCheck -= CheckForChanges;
            if (UnnamedMessageHandler.LNetworkVariables.TryGetValue(Identifier, out LNetworkVariableBase registered) && registered == this)
                UnnamedMessageHandler.LNetworkVariables.Remove(Identifier);
        }
    }
}
