// Stand-in for the CodeRebirth mod (not the mod itself): the Mistress plushie, which turns to face
// the local player's camera after the item's own late update, and throws while a joining client has
// no local player (or camera) yet.
using UnityEngine;

namespace CodeRebirth.src.Content.Items
{
    public partial class MistressPlushie : GrabbableObject
    {
        public override void LateUpdate()
        {
            base.LateUpdate();
            Transform camera = GameNetworkManager.Instance.localPlayerController.gameplayCamera.transform;
            transform.rotation = Quaternion.LookRotation(camera.position - transform.position);
        }
    }
}
