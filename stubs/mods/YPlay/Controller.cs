// Stand-in for the YPlay Boombox mod (not the mod itself): the base of its music players
// (boombox, cruiser radio), each playing through the AudioSource of its object. Its OnDestroy
// stops the music but leaves the player in the mod's lists (BoomboxController.BoomboxControllers,
// CruiserController.CruiserControllers), the ones it sends each joining player settings for.
using UnityEngine;

namespace YPlay.controller
{
    public partial class Controller : MonoBehaviour
    {
        private void OnDestroy()
        {
            foreach (AudioSource source in GetComponents<AudioSource>()) source.Stop();
        }
    }
}
