// Stand-in for the render pipeline's Volume (UnityEngine.Rendering, not the package itself): a
// post-processing volume and how much of it applies (weight, 0 to 1); nothing is rendered.
namespace UnityEngine.Rendering
{
    public partial class Volume : MonoBehaviour
    {
        public float weight = 1f;
    }
}
