// Stand-in for the Diversity Remastered mod (not the mod itself): the stairs that hold a floppy
// disk. When the stairs are destroyed, the disk is taken off the network through the spawn
// manager; right after the network stopped (game quit) that manager is gone and OnDestroy fails
// with a NullReferenceException.
using Unity.Netcode;
using UnityEngine;

namespace DiversityRemastered.Misc
{
    public partial class StairsManager : MonoBehaviour
    {
        public ulong diskNetworkObjectId;

        private void OnDestroy()
        {
            if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(diskNetworkObjectId, out NetworkObject disk))
            {
                disk.Despawn();
            }
        }
    }
}
