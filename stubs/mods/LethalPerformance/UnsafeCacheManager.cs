// Stand-in for the LethalPerformance mod (not the mod itself): FindObjectOfType / FindObjectsOfType
// of some types are answered from its own cache. A network type is answered from the network
// behaviours already spawned, which never holds scene objects left inactive, even when the search
// includes inactive objects; and the cache never checks whether an object is active, so a search
// that excludes inactive objects gets them too.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LethalPerformance.Caching
{
    public static class UnsafeCacheManager
    {
        public delegate Object[] GetInstances();

        // Type -> how its instances are found: FindWithSpawnedBehaviours<T> for network types,
        // FindInCache<T> for the others.
        public static Dictionary<Type, GetInstances> s_MapGettingInstances = new Dictionary<Type, GetInstances>();

        // Known objects of the type, active or not.
        public static readonly List<Object> s_Cache = new List<Object>();

        public static Object[] FindInCache<T>() where T : Object
        {
            return s_Cache.Where(o => o != null && o is T).ToArray();
        }

        public static Object[] FindWithSpawnedBehaviours<T>() where T : Object
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.SpawnManager == null) return new Object[0];
            return nm.SpawnManager.SpawnedObjectsList.SelectMany(n => n.GetComponentsInChildren<T>(true)).Cast<Object>().ToArray();
        }

        public static bool TryGetCachedReference(Type type, FindObjectsInactive findObjectsInactive, out Object cache)
        {
            bool found = TryGetCachedReferences(type, findObjectsInactive, out Object[] all);
            cache = found && all.Length > 0 ? all[0] : null;
            return found;
        }

        public static bool TryGetCachedReferences(Type type, FindObjectsInactive findObjectsInactive, out Object[] cache)
        {
            if (type == null || !s_MapGettingInstances.TryGetValue(type, out GetInstances get))
            {
                cache = null;
                return false;
            }
            cache = get();
            return true;
        }
    }
}
