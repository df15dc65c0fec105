// Stand-in for the Y4NGZUpgrades mod (not the mod itself): the grab box the mod puts on every
// player for its upgrades. It requires a Rigidbody, so the player's copy for the purchase menu's
// preview carries both, the box after its body.
using UnityEngine;

namespace Y4NGZUpgrades.Gui
{
    [RequireComponent(typeof(Rigidbody))]
    public class GrabBox : MonoBehaviour
    {
    }
}
