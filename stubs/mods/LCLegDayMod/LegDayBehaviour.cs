// Stand-in for the LCLegDayMod mod (not the mod itself): every frame, looks at what the local
// player holds. It reads the selected slot of the four-slot list, as before v81: with the belt item
// in hand (slot 50) the index is past the list and Update throws every frame.
using GameNetcodeStuff;
using UnityEngine;

namespace LCLegDayMod
{
    public partial class LegDayBehaviour : MonoBehaviour
    {
        public static PlayerControllerB playerController;
        public GrabbableObject heldItem;

        private void Update()
        {
            if (playerController == null) return;
            heldItem = playerController.ItemSlots[playerController.currentItemSlot];
        }
    }
}
