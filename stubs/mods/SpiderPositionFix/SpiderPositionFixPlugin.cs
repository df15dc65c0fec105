// Stand-in for the SpiderPositionFix mod (not the mod itself): its plugin class, which applies its
// prefix on the spider's Update in Awake.
using BepInEx;
using HarmonyLib;
using SpiderPositionFix.Patches;

namespace SpiderPositionFix
{
    [BepInPlugin("SpiderPositionFix", "SpiderPositionFix", "1.0.1")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("SpiderPositionFix").Patch(AccessTools.DeclaredMethod(typeof(SandSpiderAI), "Update"),
                prefix: new HarmonyMethod(typeof(SpiderPositionPatch), nameof(SpiderPositionPatch.UpdatePrefix)));
        }
    }
}
