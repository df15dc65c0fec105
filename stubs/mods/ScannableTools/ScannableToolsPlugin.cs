// Stand-in for the ScannableTools mod (not the mod itself): its plugin, which puts its patch on
// the game's items.
using BepInEx;
using HarmonyLib;

namespace ScannableTools
{
    [BepInPlugin("ScannableTools", "ScannableTools", "1.0.0")]
    public partial class ScannableToolsPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("ScannableTools").Patch(AccessTools.Method(typeof(GrabbableObject), "Start"),
                postfix: new HarmonyMethod(typeof(GrabbableObjectPatch), nameof(GrabbableObjectPatch.StartPostfix)));
        }
    }
}
