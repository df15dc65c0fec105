// Stand-in for the Unity engine (not Unity itself): what draws, as data only (nothing is drawn):
// Animator and its parameters, Light, Camera, textures, sprites, materials, renderers and
// mesh filters, level-of-detail groups, and the VFX renderer that refuses a new material.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class RuntimeAnimatorController : Object
    {
        // Unity builds controllers from assets; the stand-in lets a host make one.
        public RuntimeAnimatorController() { }
    }

    public partial class Animator : Behaviour
    {
        // Parameters by name (bool, float, int; a trigger is a bool until reset). Replaced, not
        // changed in place, so a copy made by Instantiate is separate.
        private Dictionary<string, object> _parameters = new Dictionary<string, object>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public void SetTrigger(string name) => Set(name, true);
        public void ResetTrigger(string name) => Set(name, false);
        public void SetBool(string name, bool value) => Set(name, value);
        public bool GetBool(string name) => _parameters.TryGetValue(name, out object v) && v is bool b && b;

        private void Set(string name, object value)
        {
            if (name == null) return;
            _parameters = new Dictionary<string, object>(_parameters) { [name] = value };
        }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public partial class Camera : Behaviour
    {
        // The screen of the stand-in, for a camera that draws to no texture.
        private const int ScreenWidth = 1920, ScreenHeight = 1080;

        // The first enabled camera tagged MainCamera.
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
        // Every enabled camera in the loaded scenes.
        public static Camera[] allCameras => FindObjectsOfType<Camera>();

        public RenderTexture targetTexture { get; set; }
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public bool usePhysicalProperties { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : ScreenWidth;
        public int pixelHeight => targetTexture != null ? targetTexture.height : ScreenHeight;

        // Draws the scene (nothing is drawn in the stand-in) and runs the post-processing: its
        // depth of field is a compute pass dispatched in 8×8-pixel thread groups, so a target
        // under 8 pixels on a side gives zero groups, which the GPU refuses, every frame.
        public void Render()
        {
            if (!isActiveAndEnabled) return;
            if (pixelWidth / 8 == 0 || pixelHeight / 8 == 0)
                Debug.LogError("Thread group size must be above zero", this);
        }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public sealed partial class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            _pixels = new Color32[Math.Max(0, width * height)];
        }

        public TextureFormat format { get; }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            _pixels = (Color32[])colors.Clone();
        }

        // Sends the pixels to the GPU (nothing to do in the stand-in).
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public partial class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        public int depth { get; set; }
    }

    public sealed partial class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
        }
    }

    public sealed partial class Shader : Object
    {
        private Shader() { }
    }

    public partial class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Shader shader { get; set; }
    }

    public partial class Renderer : Component
    {
        private Material[] _materials = new Material[0];

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set { if (AcceptsMaterial()) _materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (!AcceptsMaterial()) return;
                var m = _materials.Length > 0 ? (Material[])_materials.Clone() : new Material[1];
                m[0] = value;
                _materials = m;
            }
        }

        // World-space box around what the renderer draws.
        public Bounds bounds => LocalBounds() is Bounds local ? ToWorld(local, transform) : new Bounds(transform.position, Vector3.zero);

        internal virtual Bounds? LocalBounds() => null;
        internal virtual bool AcceptsMaterial() => true;

        // The eight corners of a local box carried into the world, and the box around them.
        internal static Bounds ToWorld(Bounds local, Transform t)
        {
            Vector3 c = local.center, e = local.extents;
            var world = new Bounds(t.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3(c.x + ((i & 1) == 0 ? -e.x : e.x), c.y + ((i & 2) == 0 ? -e.y : e.y), c.z + ((i & 4) == 0 ? -e.z : e.z));
                world.Encapsulate(t.TransformPoint(corner));
            }
            return world;
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Bounds? LocalBounds()
        {
            Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
            return mesh != null ? mesh.bounds : (Bounds?)null;
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        internal override Bounds? LocalBounds() => sharedMesh != null ? sharedMesh.bounds : (Bounds?)null;
    }

    public struct LOD
    {
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
            fadeTransitionWidth = 0f;
        }

        public float screenRelativeTransitionHeight { get; set; }
        public float fadeTransitionWidth { get; set; }
        public Renderer[] renderers { get; set; }
    }

    public partial class LODGroup : Component
    {
        // Kept as its own copy; GetLODs hands out copies.
        private LOD[] _lods = new LOD[0];

        public LOD[] GetLODs() => Copy(_lods);

        // Unity refuses levels whose heights do not strictly decrease, and warns for a renderer
        // that another group already holds.
        public void SetLODs(LOD[] lods)
        {
            if (lods == null) throw new ArgumentNullException(nameof(lods));
            for (int i = 1; i < lods.Length; i++)
            {
                if (lods[i].screenRelativeTransitionHeight >= lods[i - 1].screenRelativeTransitionHeight)
                {
                    Debug.LogError("SetLODs: Attempting to set LOD where the screen relative size is greater then or equal to a higher detail LOD level.", this);
                    return;
                }
            }
            _lods = Copy(lods);
            foreach (Renderer r in _lods.Where(l => l.renderers != null).SelectMany(l => l.renderers).Where(r => r != null).Distinct())
            {
                LODGroup other = Live.OfType<LODGroup>().FirstOrDefault(g => g != this && g._lods.Any(l => l.renderers != null && l.renderers.Contains(r)));
                if (other != null) Debug.LogWarning("Renderer '" + r.name + "' is registered with more than one LODGroup ('" + other.name + "' and '" + name + "').", this);
            }
        }

        private static LOD[] Copy(LOD[] lods) =>
            lods.Select(l => new LOD(l.screenRelativeTransitionHeight, l.renderers != null ? (Renderer[])l.renderers.Clone() : null) { fadeTransitionWidth = l.fadeTransitionWidth }).ToArray();
    }
}

namespace UnityEngine.VFX
{
    // The visual effect graph's renderer: its material belongs to the effect and cannot be set.
    public sealed partial class VFXRenderer : Renderer
    {
        internal override bool AcceptsMaterial()
        {
            Debug.LogError("It is not allowed to set the material of a VFXRenderer", this);
            return false;
        }
    }
}
