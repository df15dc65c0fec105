// Stand-in for the Biodiversity mod (not the mod itself): the calls of one of the mod's creatures,
// clips its prefab holds in the creature's bundle without the bundle declaring them (not
// preloaded).
using UnityEngine;

namespace Biodiversity.Creatures
{
    public class CreatureCalls : MonoBehaviour
    {
        public AudioClip[] calls;
    }
}
