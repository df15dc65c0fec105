/*
 * Short-circuits LethalPerformance's UnsafeCacheManager lookups for selected searches that include
 * inactive objects. Apply reads the static s_MapGettingInstances dictionary once. It then patches
 * TryGetCachedReference and TryGetCachedReferences with prefixes that share NetworkOnlyAnswer.
 * When NetworkOnlyAnswer returns true, the prefix nulls the cache argument, returns false as the
 * result and skips the original. Any exception lets the original run.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;

namespace PeldaRex
{
    // LethalPerformance® : recherches d'objets avec les objets inactifs compris
    // (FindObjectsInactive.Include) passant par son cache (TryGetCachedReference(s)).
    //
    // On rend directement le refus (aucun objet) quand l'entrée du cache pour ce type est une
    // recherche parmi les comportements réseau déjà apparus (FindWithSpawnedBehaviours…), ou quand
    // le type est absent du cache mais dérive de GrabbableObject ou d'EnemyAI. Les autres cas
    // gardent le chemin du mod, inchangé.
    internal static class LethalPerformanceInactiveSearchFix
    {
        /// <summary>
        /// This is the dictionary instance itself, so entries added to it later are seen by
        /// Contains.
        /// </summary>
        private static IDictionary _map; // UnsafeCacheManager.s_MapGettingInstances
        private static int _passed;
        internal static bool Apply(Harmony h)
        {
            Type cacheMgr = TypeIndex.Find("LethalPerformance.Caching.UnsafeCacheManager");
            if (cacheMgr == null)
            {
                return false;
            }
            _map = AccessTools.Field(cacheMgr, "s_MapGettingInstances")?.GetValue(null) as IDictionary;
            MethodInfo targetOne = AccessTools.Method(cacheMgr, "TryGetCachedReference");
            MethodInfo targetMany = AccessTools.Method(cacheMgr, "TryGetCachedReferences");
            if (_map == null || targetOne == null || targetMany == null)
            {
                return false;
            }
            h.Patch(targetOne, prefix: new HarmonyMethod(typeof(LethalPerformanceInactiveSearchFix), nameof(PrefixOne)));
            h.Patch(targetMany, prefix: new HarmonyMethod(typeof(LethalPerformanceInactiveSearchFix), nameof(PrefixMany)));
            return true;
        }

        private static bool NetworkOnlyAnswer(Type type, int inactive)
        {
            // Only findObjectsInactive == 1 is considered, which is Unity's
            // FindObjectsInactive.Include.
            if (inactive != 1 || type == null)
            {
                return false;
            }
            bool known = _map.Contains(type);
            if (!known)
            {
                // Unmapped types are refused only if they derive from GrabbableObject or EnemyAI;
                // for example, an unmapped EnemyAI subclass gives true and an unmapped Light gives
                // false.
                return typeof(GrabbableObject).IsAssignableFrom(type) || typeof(EnemyAI).IsAssignableFrom(type);
            }
            MulticastDelegate del = _map[type] as MulticastDelegate;
            MethodInfo invoked = del?.Method;
            // For a mapped type, the decision rests on the name of the method the stored delegate
            // targets; a non-delegate entry gives false.
            return invoked != null && invoked.Name.StartsWith("FindWithSpawnedBehaviours", StringComparison.Ordinal);
        }

        private static void Say(Type type)
        {
            // Only the first five refusals are logged.
            if (++_passed <= 5)
            {
                Plugin.Log.LogInfo("LethalPerformance : recherche de « " + type.Name + " » avec les objets inactifs laissée à Unity (objets de scène compris).");
            }
        }

        private static bool PrefixOne(Type type, int findObjectsInactive, ref UnityEngine.Object cache, ref bool __result)
        {
            try
            {
                if (!NetworkOnlyAnswer(type, findObjectsInactive))
                {
                    return true;
                }
                Say(type);
                // With the original skipped, the caller receives false and a null reference.
                cache = null;
                __result = false;
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        private static bool PrefixMany(Type type, int findObjectsInactive, ref UnityEngine.Object[] cache, ref bool __result)
        {
            try
            {
                if (!NetworkOnlyAnswer(type, findObjectsInactive))
                {
                    return true;
                }
                Say(type);
                // Same outcome as PrefixOne, with a null array.
                cache = null;
                __result = false;
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }
    }
}
