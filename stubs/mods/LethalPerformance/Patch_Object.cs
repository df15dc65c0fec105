// Stand-in for the LethalPerformance mod (not the mod itself): its prefixes on Unity's
// FindObjectOfType / FindObjectsOfType, which answer from its cache (UnsafeCacheManager) whenever
// the cache takes the type, and leave the search to Unity otherwise.
using System;
using LethalPerformance.Caching;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LethalPerformance.Patches
{
    public static class Patch_Object
    {
        public static bool FindObjectOfType_Prefix(Type type, bool includeInactive, ref Object __result)
        {
            if (!UnsafeCacheManager.TryGetCachedReference(type, includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude, out Object cache)) return true;
            __result = cache;
            return false;
        }

        public static bool FindObjectsOfType_Prefix(Type type, bool includeInactive, ref Object[] __result)
        {
            if (!UnsafeCacheManager.TryGetCachedReferences(type, includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude, out Object[] cache)) return true;
            __result = cache;
            return false;
        }
    }
}
