// Stand-in for the FacilityMeltdown mod (not the mod itself): a shockwave of the meltdown, with its
// sound.
using UnityEngine;

namespace FacilityMeltdown.MeltdownSequence.Behaviours
{
    public class Shockwave : MonoBehaviour
    {
        public AudioSource sound;
    }
}
