// Stand-in for DunGen's Doorway: a doorway of a tile, its socket, the doorway it connects to and
// the blocker objects shown when it stays unused.
using System.Collections.Generic;
using UnityEngine;

namespace DunGen
{
    public partial class Doorway : MonoBehaviour
    {
        public DoorwaySocket Socket;
        public Doorway ConnectedDoorway;
        public List<GameObject> BlockerSceneObjects = new List<GameObject>();

        // After generation: a connected doorway hides its blockers; an unused one shows them and
        // keeps them under itself (a blocker that carries an unspawned NetworkObject is then
        // handled by Netcode's own parent-change check).
        public void ProcessDoorwayObjects()
        {
            foreach (GameObject blocker in BlockerSceneObjects)
            {
                if (blocker == null)
                    continue;
                if (ConnectedDoorway != null)
                {
                    blocker.SetActive(false);
                    continue;
                }
                blocker.transform.SetParent(transform, true);
                blocker.SetActive(true);
            }
        }
    }
}
