// Stand-in for the LethalPlaytime mod (not the mod itself): Miss Delight unlocks the locked doors
// she walks through. Its patch of DoorLock.OnTriggerStay looks at the parent of whatever stays in
// the door's trigger, without checking that there is one: a parentless object in a door throws on
// every physics step (NullReferenceException).
using UnityEngine;

namespace LethalPlaytime
{
    public static class DoorLockMissDelight
    {
        public static void OnTriggerStay(DoorLock __instance, Collider other)
        {
            if (other.transform.parent.GetComponent<EnemyAI>() != null && __instance.isLocked)
                __instance.isLocked = false;
        }
    }
}
