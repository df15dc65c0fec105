// Stand-in for the Y4NGZ Crooked Choir mod (not the mod itself): the choir's masked identities, a
// snapshot sent by named message to everyone through the network manager it kept, also while that
// network is shutting down (the send then throws).
using BepInEx;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Y4NGZCrookedChoir
{
    [BepInPlugin("Y4NGZCrookedChoir", "Y4NGZ Crooked Choir", "1.0.0")]
    public partial class CrookedChoirPlugin : BaseUnityPlugin
    {
    }
}

namespace Y4NGZCrookedChoir.AI
{
    public partial class ChoirMaskedIdentity : MonoBehaviour
    {
        private static NetworkManager _manager;

        public int identity;

        // The identity keeps the game's network manager when it starts.
        private void Start()
        {
            _manager = NetworkManager.Singleton;
        }

        public void SendSnapshot()
        {
            using (var writer = new FastBufferWriter(sizeof(int), Allocator.Temp))
            {
                writer.WriteValueSafe(identity);
                _manager.CustomMessagingManager.SendNamedMessageToAll("Y4NGZCrookedChoir.Snapshot", writer);
            }
        }
    }
}
