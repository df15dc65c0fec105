/*
 * Before Netcode's spawn manager despawns a NetworkObject that will be destroyed, disables every
 * enabled Animator under it. Apply finds OnDespawnObject and PrefabHandler.ContainsHandler, then
 * installs a prefix with the lowest priority. The prefix acts only on objects still listed as
 * spawned and not handled by a prefab handler. It logs once per EnemyAI object name, up to ten
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    // Retrait réseau d'un objet détruit en fin d'image : ses animations sont arrêtées avant,
    // pour qu'un événement d'animation ne joue plus de son sur une source déjà éteinte.
    internal static class DespawnAnimatorStopFix
    {
        /// <summary>
        /// Cached in Apply and called through Invoke in Prefix, so Prefix relies on Apply having
        /// found it.
        /// </summary>
        private static MethodInfo _containsHandler;
        private static int _told;
        /// <summary>
        /// Object names already logged; two instances with the same name produce only one line.
        /// </summary>
        private static readonly HashSet<string> Said = new HashSet<string>();

        internal static bool Apply(Harmony h)
        {
            MethodInfo target   = AccessTools.Method(typeof(NetworkSpawnManager), "OnDespawnObject", new[] { typeof(NetworkObject), typeof(bool) });
            _containsHandler    = AccessTools.Method(typeof(NetworkPrefabHandler), "ContainsHandler", new[] { typeof(NetworkObject) });
            if (target == null || _containsHandler == null) return false;

            // Priority.Last runs this prefix after the other prefixes on the same method.
            h.Patch(target, prefix: new HarmonyMethod(typeof(DespawnAnimatorStopFix), "Prefix") { priority = Priority.Last });
            return true;
        }

        private static void Prefix(NetworkSpawnManager __instance, NetworkObject networkObject, bool destroyGameObject)
        {
            try
            {
                // Seulement un objet apparu qui sera détruit.
                if (!destroyGameObject || networkObject == null || __instance == null || __instance.NetworkManager == null) return;
                // An object missing from SpawnedObjects is skipped, e.g. one already despawned.
                if (!__instance.SpawnedObjects.ContainsKey(networkObject.NetworkObjectId)) return;
                // Les objets gérés par un gestionnaire de modèles ne sont pas touchés.
                bool known = (bool)_containsHandler.Invoke(__instance.NetworkManager.PrefabHandler, new object[] { networkObject });
                if (known) return;

                int n = 0;
                foreach (Animator a in networkObject.GetComponentsInChildren<Animator>())
                {
                    // Animators that are already off are neither touched nor counted, so n holds
                    // only the ones this call turned off.
                    if (a == null || !a.enabled) continue;
                    a.enabled = false;
                    n++;
                }
                // Only enemies are logged, and only when at least one animator was turned off.
                if (n > 0 && networkObject.GetComponent<EnemyAI>() != null
                    && Said.Add(networkObject.gameObject.name))
                {
                    if (_told++ < 10)
                    {
                        Plugin.Log.LogInfo("Retrait de « " + networkObject.gameObject.name + " » : " + n
                            + " animation(s) arrêtée(s) avant sa destruction en fin d'image (avant : un événement d'animation jouait encore un son sur une source déjà éteinte, « Can not play a disabled audio source »).");
                    }
                }
            }
            catch (Exception e)
            {
                // Errors share the ten-line cap with the info messages.
                if (_told++ < 10) Plugin.Log.LogWarning("DespawnAnimatorStopFix : " + e.Message);
            }
        }
    }
}
