// Stand-in for the InsanityMod mod (not the mod itself): its network handler, which sends the
// local player's insanity to the server as a named message. It takes Netcode's messaging manager
// as it is: right after the network stopped (game quit) that manager is gone and the report fails
// with a NullReferenceException.
using Unity.Collections;
using Unity.Netcode;

namespace InsanityMod.Network
{
    public static partial class InsanityNetworkHandler
    {
        public static float localInsanity;

        public static void ReportLiveInsanity()
        {
            using (var writer = new FastBufferWriter(sizeof(float), Allocator.Temp))
            {
                writer.WriteValueSafe(localInsanity);
                NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage("InsanityMod.LiveInsanity", NetworkManager.ServerClientId, writer);
            }
        }
    }
}
