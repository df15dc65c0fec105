// Stand-in for HDRP's LocalVolumetricFog (UnityEngine.Rendering.HighDefinition): a box of fog whose
// size is in its artist parameters.
namespace UnityEngine.Rendering.HighDefinition
{
    public struct LocalVolumetricFogArtistParameters
    {
        public Vector3 size;
    }

    public partial class LocalVolumetricFog : MonoBehaviour
    {
        public LocalVolumetricFogArtistParameters parameters;
    }
}
