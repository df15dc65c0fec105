// Stand-in for the NightmareFoxy mod (not the mod itself): Foxy's AI, and the door it smashes on
// its way. The smashed door, a network object, is destroyed a moment later by every player, on
// clients too, where Netcode refuses it ("Destroy a spawned NetworkObject on a non-host client is
// not valid").
using System.Collections;
using UnityEngine;

namespace NightmareFoxyLC
{
    public class FoxyAi : EnemyAI
    {
        public GameObject smashedDoor;

        // Run on every player when Foxy breaks through a door.
        public IEnumerator TurnOffC()
        {
            yield return new WaitForSeconds(0.2f);
            if (smashedDoor != null)
            {
                Object.Destroy(smashedDoor, 0.5f);
            }
        }
    }
}
