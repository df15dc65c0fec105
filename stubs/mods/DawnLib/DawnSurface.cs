// Stand-in for the DawnLib mod (not the mod itself): a moon surface's script, which requires the
// surface's MeshCollider; a copy of the terrain keeps both.
using UnityEngine;

namespace Dawn
{
    [RequireComponent(typeof(MeshCollider))]
    public class DawnSurface : MonoBehaviour
    {
    }
}
