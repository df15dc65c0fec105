using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    // Modèles réseau : deux modèles différents au même GlobalObjectIdHash se partagent une entrée, et
    // un client à qui l'on demande le second crée le premier. Avant l'enregistrement d'un modèle
    // (NetworkPrefabs.Add, NetworkManager.AddNetworkPrefab), un modèle dont le numéro est déjà pris
    // par un autre en reçoit un à lui, calculé d'après son nom et son ancien numéro : le même sur
    // chaque machine qui a les mêmes mods. À installer chez TOUS les joueurs.
    internal static class DuplicatePrefabFix
    {
        private static FieldInfo _hash; // NetworkObject.GlobalObjectIdHash (uint)

        internal static bool Apply(Harmony h)
        {
            _hash = AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash");
            MethodInfo add = AccessTools.Method(typeof(NetworkPrefabs), "Add", new[] { typeof(NetworkPrefab) });
            MethodInfo direct = AccessTools.Method(typeof(NetworkManager), "AddNetworkPrefab", new[] { typeof(GameObject) });
            if (_hash == null || add == null)
            {
                return false;
            }
            h.Patch(add, prefix: new HarmonyMethod(typeof(DuplicatePrefabFix), nameof(BeforeAdd)));
            // The direct path may refuse a duplicate before it reaches Add.
            h.Patch(direct, prefix: new HarmonyMethod(typeof(DuplicatePrefabFix), nameof(BeforeAddDirect)));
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
            if (__instance.NetworkConfig != null)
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
