// Stand-in for the SolidLib mod (not the mod itself): a moon's own outdoor music, placed in the
// moon's scene.
using UnityEngine;

namespace SolidLib.Components
{
    public class API_MoonMusic : MonoBehaviour
    {
        public AudioClip[] ambientDayCues = new AudioClip[0];
        public AudioClip[] ambientEveningCues = new AudioClip[0];
    }
}
