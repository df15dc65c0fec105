using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    // Network prefabs: two different prefabs with the same GlobalObjectIdHash share one entry, so
    // a client asked to create the second one creates the first. Before a prefab is registered
    // (NetworkPrefabs.Add, NetworkManager.AddNetworkPrefab), a prefab whose hash is already held
    // by another prefab gets its own hash, computed from its name and its old hash: the same on
    // every machine with the same mods. Must be on EVERY player.
    internal static class DuplicatePrefabFix
    {
        private static FieldInfo _hash; // NetworkObject.GlobalObjectIdHash (uint)

        internal static bool Apply(Harmony h)
        {
            _hash = AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash");
            MethodInfo add = AccessTools.Method(typeof(NetworkPrefabs), "Add", new[] { typeof(NetworkPrefab) });
            MethodInfo direct = AccessTools.Method(typeof(NetworkManager), "AddNetworkPrefab", new[] { typeof(GameObject) });
            if (_hash == null || _hash.FieldType != typeof(uint) || add == null)
            {
                return false;
            }
            h.Patch(add, prefix: new HarmonyMethod(typeof(DuplicatePrefabFix), nameof(BeforeAdd)));
            // Optional: the direct path may refuse a duplicate before it reaches Add.
            if (direct != null)
            {
                h.Patch(direct, prefix: new HarmonyMethod(typeof(DuplicatePrefabFix), nameof(BeforeAddDirect)));
            }
            return true;
        }

        // '__0' binds the first argument by position, whatever Netcode names it.
        private static void BeforeAdd(NetworkPrefabs __instance, NetworkPrefab __0)
        {
            if (__0 != null)
            {
                Rehash(__instance, __0.Prefab);
            }
        }

        private static void BeforeAddDirect(NetworkManager __instance, GameObject __0)
        {
            if (__instance != null && __instance.NetworkConfig != null)
            {
                Rehash(__instance.NetworkConfig.Prefabs, __0);
            }
        }

        private static void Rehash(NetworkPrefabs prefabs, GameObject prefab)
        {
            try
            {
                if (prefabs == null || prefab == null || prefabs.NetworkPrefabOverrideLinks == null)
                {
                    return;
                }
                NetworkObject no = prefab.GetComponent<NetworkObject>();
                if (no == null)
                {
                    return;
                }
                Dictionary<uint, NetworkPrefab> links = prefabs.NetworkPrefabOverrideLinks;
                // PrefabIdHash gives the hash the entries are keyed by.
                uint old = no.PrefabIdHash;
                // Only a different prefab holding the hash is a duplicate; the same prefab
                // registered twice is left to Netcode.
                if (!links.TryGetValue(old, out NetworkPrefab holder) || holder == null || holder.Prefab == null || holder.Prefab == prefab)
                {
                    return;
                }
                uint fresh = NameHash(prefab.name, old);
                // A counter is mixed in until a free, non-zero hash is found.
                for (int n = 1; (fresh == 0 || links.ContainsKey(fresh)) && n < 1000; n++)
                {
                    fresh = NameHash(prefab.name + "#" + n, old);
                }
                _hash.SetValue(no, fresh);
                Plugin.Log.LogInfo("Modèles réseau : « " + prefab.name + " » avait le même numéro (" + old + ") que « " + holder.Prefab.name + " » : nouveau numéro " + fresh + ", le même chez tout le monde.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Modèles réseau en double : " + e.Message);
            }
        }

        // FNV-1a (32 bits) over the name's UTF-16 code units, seeded with the old hash.
        private static uint NameHash(string name, uint seed)
        {
            uint h = 2166136261u ^ seed;
            foreach (char c in name)
            {
                h = unchecked((h ^ c) * 16777619u);
            }
            return h;
        }
    }
}
