using HarmonyLib;

namespace PeldaRex
{
    // SpiderPositionFix : son UpdatePrefix rallume l'agent de navigation de l'araignée à chaque image, même morte,
    // d'où « Failed to create agent » sans fin. On saute ce prefix pour une araignée morte.
    internal static class SpiderDeadAgentFix
    {
        static int _skipped;

        internal static bool Apply(Harmony h)
        {
            var t = TypeIndex.Find("SpiderPositionFix.Patches.SpiderPositionPatch");
            if (t == null) return false;
            var target = AccessTools.Method(t, "UpdatePrefix");
            if (target == null) return false;
            h.Patch(target, prefix: new HarmonyMethod(typeof(SpiderDeadAgentFix), nameof(Prefix)));
            return true;
        }

        /// <summary>
        /// __0 is the first argument of UpdatePrefix. Returning false skips UpdatePrefix; a null or
        /// living spider runs it as before.
        /// </summary>
        static bool Prefix(SandSpiderAI __0)
        {
            if (__0 == null || !__0.isEnemyDead) return true;
            // Only the first skip is logged.
            if (_skipped++ == 0)
                Plugin.Log.LogInfo("SpiderPositionFix : araignée morte (" + __0.name + ") : son agent de navigation reste éteint "
                    + "comme le veut le jeu (avant : rallumé à chaque image, « Failed to create agent » sans fin).");
            return false;
        }
    }
}
