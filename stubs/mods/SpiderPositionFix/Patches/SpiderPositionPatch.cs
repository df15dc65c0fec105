// Stand-in for the SpiderPositionFix mod (not the mod itself): its prefix on the spider's Update,
// which turns the spider's navigation agent back on whenever it is off, a dead spider's too (off
// the nav mesh: "Failed to create agent" every frame).
namespace SpiderPositionFix.Patches
{
    public static class SpiderPositionPatch
    {
        public static void UpdatePrefix(SandSpiderAI __instance)
        {
            if (__instance.agent != null && !__instance.agent.enabled)
            {
                __instance.agent.enabled = true;
            }
        }
    }
}
