// Stand-in for the HeavyItemSCPs mod (not the mod itself): SCP-178 (the 3-D glasses), whose Update
// reads the local player every frame (is he wearing them?), and throws while a joining client has
// no local player yet.
using GameNetcodeStuff;

namespace HeavyItemSCPs.SCP.SCP178
{
    public partial class SCP178Behavior : GrabbableObject
    {
        public bool wornByLocalPlayer;

        public override void Update()
        {
            base.Update();
            PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
            wornByLocalPlayer = local.currentlyHeldObjectServer == this;
        }
    }
}
