// Stand-in for the ShoppingCart mod (not the mod itself): the cart shows its deposit prompts when
// the local player holds an item. It reads the local player without checking it: while the game
// is still loading (joining), there is none yet (NullReferenceException).
using GameNetcodeStuff;
using UnityEngine;

namespace ShoppingCart.Behaviour
{
    public partial class ShoppingCartBehaviour : MonoBehaviour
    {
        public bool ShowDepositPrompts()
        {
            return GameNetworkManager.Instance.localPlayerController.currentlyHeldObjectServer != null;
        }
    }
}
