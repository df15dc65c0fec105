// Stand-in for the Diversity Remastered mod (not the mod itself): the player's revamp component.
// At the end of Update it checks the flashlight, testing "an object is held" where it means "a
// flashlight is held": while the player switches items (client and server side not agreeing yet),
// the held object is not a flashlight, the cast fails at every frame and the check never runs.
using GameNetcodeStuff;
using UnityEngine;

namespace DiversityRemastered.Player
{
    public partial class PlayerRevamp : MonoBehaviour
    {
        public bool flashlightOn;
        private PlayerControllerB player;

        private void Awake()
        {
            player = GetComponent<PlayerControllerB>();
        }

        private void Update()
        {
            if (player == null)
            {
                return;
            }
            if (player.currentlyHeldObject)
            {
                CheckFlashlight((FlashlightItem)player.currentlyHeldObject);
            }
            else if (player.currentlyHeldObjectServer)
            {
                CheckFlashlight((FlashlightItem)player.currentlyHeldObjectServer);
            }
        }

        private void CheckFlashlight(FlashlightItem flashlight)
        {
            flashlightOn = flashlight.isBeingUsed;
        }
    }
}
