// Stand-in for the Y4NGZ Creepy Doll mod (not the mod itself): its plugin's visual repair, which gives
// each renderer of the doll its material again, VFX renderers included (Unity refuses those: « It is
// not allowed to set the material of a VFXRenderer »). Returns how many renderers it changed.
using BepInEx;
using UnityEngine;

namespace Y4NGZCreepyDoll
{
    [BepInPlugin("Y4NGZCreepyDoll", "Y4NGZ Creepy Doll", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        public static int AssignMaterial(Renderer renderer, Material material)
        {
            renderer.sharedMaterial = material;
            return 1;
        }
    }
}
