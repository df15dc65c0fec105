// Stand-in for the HeavyItemSCPs mod (not the mod itself): SCP-323, whose Update reads the local
// player every frame (its distance to the skull), and throws while a joining client has no local
// player yet. BaseUpdate is the item's own update (GrabbableObject's), without the SCP part.
using GameNetcodeStuff;
using UnityEngine;

namespace HeavyItemSCPs.SCP.SCP323
{
    public partial class SCP323Behavior : GrabbableObject
    {
        public float distanceToLocalPlayer = float.PositiveInfinity;

        public override void Update()
        {
            BaseUpdate();
            PlayerControllerB player = StartOfRound.Instance.localPlayerController;
            distanceToLocalPlayer = Vector3.Distance(transform.position, player.transform.position);
        }

        public void BaseUpdate()
        {
            base.Update();
        }
    }
}
