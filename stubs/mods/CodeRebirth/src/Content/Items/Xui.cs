// Stand-in for the CodeRebirth mod (not the mod itself): the Xui item. When it leaves the network the
// host triggers its effect (a Masked appears where it was), whether or not it was ever used: firing
// or a round reset despawns it too.
using Unity.Netcode;
using UnityEngine;

namespace CodeRebirth.src.Content.Items
{
    public partial class Xui : GrabbableObject
    {
        public bool beenUsed;

        public override void OnNetworkDespawn()
        {
            base.OnNetworkDespawn();
            if (!IsServer) return;
            var masked = new GameObject("MaskedPlayerEnemy");
            masked.transform.position = transform.position;
        }
    }
}
