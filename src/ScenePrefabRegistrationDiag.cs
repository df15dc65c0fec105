/*
 * Logs a warning when a GameObject that belongs to a valid scene is passed to
 * NetworkManager.AddNetworkPrefab(GameObject) or NetworkPrefabs.Add(NetworkPrefab). Apply patches
 * whichever of the two methods exists and fails only when neither does. Both prefixes hand the
 * object to Check and never block the registration. Check writes at most eight caller frames and
 * stops after 40 reports.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using HarmonyLib;

namespace PeldaRex
{
    // Diagnostic : un objet de scène enregistré comme modèle réseau (NetworkManager.AddNetworkPrefab
    // ou NetworkPrefabs.Add) est détruit au changement de scène et laisse une entrée vide. On
    // journalise l'objet, sa scène et la pile d'appel (au plus 40 fois, 8 appelants).
    internal static class ScenePrefabRegistrationDiag
    {
        /// <summary>
        /// Shared by both hooks, so the 40-report limit covers them together.
        /// </summary>
        private static int _count;

        internal static bool Apply(Harmony h)
        {
            MethodInfo direct = AccessTools.Method(typeof(NetworkManager), "AddNetworkPrefab", new Type[] { typeof(GameObject) });
            MethodInfo bulk = AccessTools.Method(typeof(NetworkPrefabs), "Add", new Type[] { typeof(NetworkPrefab) });
            if (direct == null && bulk == null)
            {
                return false;
            }
            if (direct != null)
            {
                h.Patch(direct, prefix: new HarmonyMethod(typeof(ScenePrefabRegistrationDiag), nameof(BeforeAdd)));
            }
            if (bulk != null)
            {
                h.Patch(bulk, prefix: new HarmonyMethod(typeof(ScenePrefabRegistrationDiag), nameof(BeforeAddNetworkPrefab)));
            }
            return true;
        }

        private static void BeforeAdd(GameObject prefab)
        {
            Check(prefab);
        }

        private static void BeforeAddNetworkPrefab(NetworkPrefab networkPrefab)
        {
            if (networkPrefab != null)
            {
                Check(networkPrefab.Prefab);
            }
        }

        private static void Check(GameObject go)
        {
            try
            {
                // A valid scene is what separates scene instances from prefab assets; null objects
                // are ignored.
                if (go == null || !go.scene.IsValid() || _count >= 40)
                {
                    return;
                }
                _count++;
                // Skipping one frame drops Check itself; the loop also skips any other frame whose
                // declaring type is this class.
                StackTrace st = new StackTrace(1, false);
                StringBuilder sb = new StringBuilder();
                int shown = 0;
                for (int i = 0; i < st.FrameCount && shown < 8; i++)
                {
                    MethodBase m = st.GetFrame(i).GetMethod();
                    if (m == null || m.DeclaringType == typeof(ScenePrefabRegistrationDiag))
                    {
                        continue;
                    }
                    // Nearest caller comes first; for example, frames A.x, B.y, C.z print as "A.x
                    // < B.y < C.z", and a frame with no declaring type prints as "?".
                    sb.Append(shown++ == 0 ? "" : " < ").Append(m.DeclaringType != null ? m.DeclaringType.FullName : "?").Append('.').Append(m.Name);
                }
                Plugin.Log.LogWarning("Modèles réseau (diagnostic) : « " + go.name + " » est un objet de la scène « " + go.scene.name + " », pas un modèle : il sera détruit au changement de scène et laissera une entrée vide. Appelé par : " + (sb == null ? null : sb.ToString()) + ".");
            }
            catch (Exception e)
            {
                // Only the exception message is logged; registration still proceeds.
                Plugin.Log.LogWarning("Modèles réseau (diagnostic) : " + e.Message);
            }
        }
    }
}
