// Stand-in for the game's DoorLock (Assembly-CSharp): an interior door. Something staying in its
// trigger is reported to it by the physics step (OnTriggerStay); a locked door stays shut.
using Unity.Netcode;
using UnityEngine;

public partial class DoorLock : NetworkBehaviour
{
    public bool isLocked;

    private void OnTriggerStay(Collider other)
    {
    }
}
