// Stand-in for the LethalNetworkAPI mod (not the mod itself): what every network variable has,
// whatever its value type (identifier, who may write it, its owners, its connection).
namespace LethalNetworkAPI.Internal
{
    public abstract class LNetworkVariableBase
    {
        protected LNetworkVariableBase(string identifier, LNetworkVariableWritePerms writePerms)
        {
            Identifier = identifier;
            WritePerms = writePerms;
        }

        public string Identifier { get; }
        public LNetworkVariableWritePerms WritePerms { get; }
        public ulong[] OwnerClients { get; internal set; } = new ulong[0];

        // Connected: written values are sent and received ones applied.
        internal abstract void UpdateConnectionStatus(bool connected);

        internal abstract void ReceiveValue(byte[] data);
    }
}
