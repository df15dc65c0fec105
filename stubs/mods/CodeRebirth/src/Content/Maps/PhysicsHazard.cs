// Stand-in for the CodeRebirth mod (not the mod itself): one of the mod's map objects moved by
// physics, whose script requires the object's Rigidbody; the DebugStick makes holograms of it.
using UnityEngine;

namespace CodeRebirth.src.Content.Maps
{
    [RequireComponent(typeof(Rigidbody))]
    public class PhysicsHazard : MonoBehaviour
    {
    }
}
