// Stand-in for DunGen's RandomProp: base of the props DunGen picks at random.
using UnityEngine;

namespace DunGen
{
    public abstract partial class RandomProp : MonoBehaviour
    {
    }
}
