using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;

namespace PeldaRex
{
    // Mods qui lisent des nombres décimaux dans la langue du joueur : sur un PC en français « 1.0 »
    // n'est pas un nombre et leur lecture échoue. La méthode patchée tourne avec la culture
    // invariante, celle des fichiers de config, et la culture du joueur est rendue dès son retour.
    internal static class CultureFixes
    {
        // Scopophobia reads the Shy Guy spawn curve (its ProbabilityCurve setting, a list of
        // decimals) with float parsing in the current culture: on a French PC every value fails,
        // the list comes out empty ("Values are empty") and the setting is never applied.
        internal static bool ApplyScopophobia(Harmony h)
        {
            Type plugin = TypeIndex.Find("Scopophobia.ScopophobiaPlugin");
            MethodInfo parse = plugin != null ? AccessTools.Method(plugin, "ParseProbabilityCurve") : null;
            if (parse == null)
            {
                return false;
            }
            RunInvariant(h, parse);
            return true;
        }

        // The finalizer gives the culture back even when the method throws.
        private static void RunInvariant(Harmony h, MethodInfo m)
        {
            h.Patch(m,
                prefix: new HarmonyMethod(typeof(CultureFixes), nameof(UseInvariant)),
                finalizer: new HarmonyMethod(typeof(CultureFixes), nameof(RestoreCulture)));
        }

        private static void UseInvariant(out CultureInfo __state)
        {
            // Only the current thread is switched, so nothing else in the game sees the change.
            __state = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        }

        private static Exception RestoreCulture(Exception __exception, CultureInfo __state)
        {
            if (__state != null)
            {
                CultureInfo.CurrentCulture = __state;
            }
            // The exception, if any, goes on unchanged.
            return __exception;
        }
    }
}
