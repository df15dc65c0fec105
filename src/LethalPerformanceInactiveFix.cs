/*
 * Postfixes the single-object and many-object lookups of a caching type, found by name. When the
 * caller asked to exclude inactive objects, components whose GameObject is inactive in the
 * hierarchy are dropped from what the cache returns. AfterMany rebuilds the result array without
 * them. When AfterOne gets an inactive hit, it calls the patched many-object lookup and takes the
 * first element of its already filtered result. Note logs only the first object removed.
 * Exceptions in either postfix are swallowed, and the result is then left as it was.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // LethalPerformance : son cache de recherche d'objets peut renvoyer des objets éteints quand la recherche
    // les exclut. On les rejette à la sortie du cache, comme le ferait le jeu.
    internal static class LethalPerformanceInactiveFix
    {
        static int _filtered;
        static System.Reflection.MethodInfo _many;

        internal static bool Apply(Harmony h)
        {
            var t = TypeIndex.Find("LethalPerformance.Caching.UnsafeCacheManager");
            if (t == null) return false;
            var one = AccessTools.Method(t, "TryGetCachedReference");
            _many = AccessTools.Method(t, "TryGetCachedReferences");
            if (one == null || _many == null) return false;
            h.Patch(_many, postfix: new HarmonyMethod(typeof(LethalPerformanceInactiveFix), nameof(AfterMany)));
            h.Patch(one, postfix: new HarmonyMethod(typeof(LethalPerformanceInactiveFix), nameof(AfterOne)));
            return true;
        }

        static bool Hidden(UnityEngine.Object o)
        {
            var c = o as Component;
            // Objects that are not Components, such as GameObjects or assets, are never counted as
            // hidden.
            return c != null && !c.gameObject.activeInHierarchy;
        }

        static void Note(Type type, UnityEngine.Object o)
        {
            // Because of the post-increment, only the very first filtered object is logged; later
            // ones only raise the count.
            if (_filtered++ == 0)
                Plugin.Log.LogInfo("LethalPerformance : recherche du jeu sans les objets éteints : « " + o.name + " » (" + (type != null ? type.Name : "?")
                    + ", objet éteint) écarté, comme le ferait le jeu (avant : renvoyé, ex. disjoncteur caché par la panne de ScienceBirdTweaks, « Can not play a disabled audio source »).");
        }

        static void AfterMany(bool __result, Type __0, FindObjectsInactive __1, ref UnityEngine.Object[] __2)
        {
            try
            {
                // Only a successful lookup made with Exclude is touched; results from Include
                // lookups are left alone.
                if (!__result || __1 != FindObjectsInactive.Exclude || __2 == null || __2.Length == 0) return;
                int keep = 0;
                for (int i = 0; i < __2.Length; i++)
                    if (!Hidden(__2[i])) keep++;
                // Counting first means that when nothing is hidden, no new array is allocated. For
                // example, 5 results with 2 inactive give keep = 3, and a 3-slot array is filled
                // in the original order.
                if (keep == __2.Length) return;
                var list = new UnityEngine.Object[keep];
                int n = 0;
                for (int i = 0; i < __2.Length; i++)
                {
                    if (Hidden(__2[i])) Note(__0, __2[i]);
                    else list[n++] = __2[i];
                }
                // Assigning the by-ref argument replaces the array the caller receives.
                __2 = list;
            }
            catch (Exception) { }
        }

        // La même recherche, un objet : s'il est éteint, on reprend la première réponse de la recherche de plusieurs objets.
        static void AfterOne(bool __result, Type __0, FindObjectsInactive __1, ref UnityEngine.Object __2)
        {
            try
            {
                if (!__result || __1 != FindObjectsInactive.Exclude || __2 == null || !Hidden(__2)) return;
                Note(__0, __2);
                var args = new object[] { __0, __1, null };
                bool found = (bool)_many.Invoke(null, args);
                var list = args[2] as UnityEngine.Object[];
                // If the many-object lookup fails or returns no object, the single result becomes
                // null.
                __2 = found && list != null && list.Length > 0 ? list[0] : null;
            }
            catch (Exception) { }
        }
    }
}
