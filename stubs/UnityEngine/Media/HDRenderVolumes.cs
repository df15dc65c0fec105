// Stand-in for the render pipeline's volume profiles (UnityEngine.Rendering) and HDRP's depth of field
// (UnityEngine.Rendering.HighDefinition), not the packages themselves: a volume's profile, its
// effects and their overridable settings; nothing is rendered.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public partial class Volume
    {
        public VolumeProfile sharedProfile;
        public bool m_IsGlobal = true;
        public VolumeProfile profileRef => sharedProfile;
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        public T value { get; set; }
        public VolumeParameter(T value = default, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class DepthOfField : VolumeComponent
    {
        public VolumeParameter<float> farFocusStart = new VolumeParameter<float>(10f);
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public bool customRenderingSettings;
    }
}
