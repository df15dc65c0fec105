/*
 * Before each StartOfRound.Start, rebuilds the static CustomPostProcessingManager.OnLoad delegate
 * without the handlers declared on DiversityRemastered.DiversityManager. Apply requires both types
 * and a delegate-typed OnLoad field. It installs Prefix at Harmony's First priority, so it runs
 * ahead of other prefixes on Start. Prefix walks the invocation list and recombines the remaining
 * handlers in order. It writes the field back only when at least one handler was removed.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace PeldaRex
{
    // Diversity® s'abonne à CustomPostProcessingManager.OnLoad, delegate statique conservé entre
    // les parties. Au début de chaque partie (StartOfRound.Start), on retire de OnLoad les
    // abonnements laissés par DiversityRemastered.DiversityManager ; les autres abonnés restent.
    internal static class DiversityPostProcessResubscribeFix
    {
        private static FieldInfo _onLoad;
        /// <summary>
        /// Counts rebuilds; only the first five are logged.
        /// </summary>
        private static int _done;

        internal static bool Apply(Harmony h)
        {
            Type cppManager = TypeIndex.Find("GraphicsAPI.CustomPostProcessing.CustomPostProcessingManager");
            Type diversity = TypeIndex.Find("DiversityRemastered.DiversityManager");
            if (cppManager == null || diversity == null)
            {
                return false;
            }
            _onLoad = AccessTools.Field(cppManager, "OnLoad");
            if (_onLoad == null || !typeof(Delegate).IsAssignableFrom(_onLoad.FieldType))
            {
                return false;
            }
            MethodInfo target = AccessTools.Method(typeof(StartOfRound), "Start");
            HarmonyMethod prefix = new HarmonyMethod(typeof(DiversityPostProcessResubscribeFix), nameof(Prefix)) { priority = Priority.First };
            h.Patch(target, prefix: prefix);
            return true;
        }

        private static void Prefix()
        {
            try
            {
                // Reads the static field; an empty delegate is null, so there is nothing to
                // filter.
                Delegate current = _onLoad.GetValue(null) as Delegate;
                if (current == null)
                {
                    return;
                }
                Delegate keep = null;
                int removed = 0;
                foreach (Delegate d in current.GetInvocationList())
                {
                    // Only an exact full-name match counts, so handlers declared in nested types
                    // of DiversityManager have a different name and stay.
                    if (d.Method != null && d.Method.DeclaringType != null && d.Method.DeclaringType.FullName == "DiversityRemastered.DiversityManager")
                    {
                        removed++;
                    }
                    else
                    {
                        // Combine with a null first argument returns d, so keep builds up the
                        // survivors in their original order; if every handler matched, keep stays
                        // null and OnLoad is cleared.
                        keep = Delegate.Combine(keep, d);
                    }
                }
                if (removed == 0)
                {
                    return;
                }
                _onLoad.SetValue(null, keep);
                if (++_done <= 5)
                {
                    Plugin.Log.LogInfo("Diversity : " + removed + " inscription(s) aux effets d'écran restée(s) d'une session coupée avant qu'ils soient prêts, retirée(s) : il s'inscrit une seule fois pour cette partie (avant : 2e inscription → ses effets effacés, erreur à chaque image).");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Diversity (inscriptions aux effets d'écran) : " + e.GetType().Name + " : " + e.Message);
            }
        }
    }
}
