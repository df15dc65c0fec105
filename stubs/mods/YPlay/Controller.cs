// Stand-in for the YPlay Boombox mod (not the mod itself): the base of its music players
// (boombox, cruiser radio), each playing through the AudioSource of its object.
using UnityEngine;

namespace YPlay.controller
{
    public partial class Controller : MonoBehaviour
    {
    }
}
