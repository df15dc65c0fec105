/*
 * Caches successful results of Y4NGZUpgrades.SaveKey.ReadSaveIdentity per trimmed save file name
 * for one second. Apply requires an enum return type. It patches every non-generic public static
 * ES3 DeleteFile, DeleteKey and DeleteDirectory method with Forget, and patches the reader only if
 * at least one was found. On a fresh hit, the prefix sets the identity and status and skips the
 * file read. The postfix records a PresentWithIdentity result and drops the entry for any other
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// Y4ngzUpgrades lit l'identité de la sauvegarde (SaveKey.ReadSaveIdentity) depuis le
    /// fichier. Une lecture réussie est reprise pendant 1 s pour le même fichier ; toute
    /// suppression ES3 (DeleteFile/DeleteKey/DeleteDirectory) vide le cache.
    /// </summary>
    internal static class Y4ngzSaveIdentityCache
    {
        /// <summary>
        /// Numeric value of the status meaning "present with identity", compared with
        /// Convert.ToInt32 and turned back into the enum with Enum.ToObject.
        /// </summary>
        const int PresentWithIdentity = 3;

        /// <summary>
        /// Each entry holds the identity and the realtimeSinceStartup time at which it was read.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<string, float>> _cache =
            new Dictionary<string, KeyValuePair<string, float>>();
        private static Type _status;

        internal static bool Apply(Harmony h)
        {
            Type sk = TypeIndex.Find("Y4NGZUpgrades.SaveKey");
            Type es3 = TypeIndex.Find("ES3");
            if (sk == null || es3 == null) return false;
            MethodInfo read = AccessTools.Method(sk, "ReadSaveIdentity");
            if (read == null || !read.ReturnType.IsEnum) return false;
            _status = read.ReturnType;
            int patched = 0;
            foreach (MethodInfo m in es3.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if ((m.Name == "DeleteFile" || m.Name == "DeleteKey" || m.Name == "DeleteDirectory")
                    && !m.IsGenericMethodDefinition)
                {
                    h.Patch(m, postfix: new HarmonyMethod(typeof(Y4ngzSaveIdentityCache), "Forget"));
                    patched++;
                }
            }
            if (patched == 0) return false;
            h.Patch(read,
                prefix: new HarmonyMethod(typeof(Y4ngzSaveIdentityCache), "Prefix"),
                postfix: new HarmonyMethod(typeof(Y4ngzSaveIdentityCache), "Postfix"));
            return true;
        }

        private static void Forget()
        {
            _cache.Clear();
        }

        private static bool Prefix(string saveFileName, ref string identity, ref object __result)
        {
            if (saveFileName == null) return true;
            // For example, an entry stored at 10.0 s is replayed for a call at 10.6 s, while a
            // call at 11.0 s runs the original again.
            if (_cache.TryGetValue(saveFileName.Trim(), out KeyValuePair<string, float> hit)
                && Time.realtimeSinceStartup - hit.Value < 1f)
            {
                identity = hit.Key;
                __result = Enum.ToObject(_status, PresentWithIdentity);
                return false;
            }
            return true;
        }

        private static void Postfix(string saveFileName, string identity, object __result)
        {
            if (saveFileName == null) return;
            string fichier = saveFileName.Trim();
            // Harmony runs this postfix even when the prefix skipped the original. The age check
            // then stops a replayed answer from renewing its own timestamp, so the one-second
            // window counts from the real read.
            if (__result != null && Convert.ToInt32(__result) == PresentWithIdentity && identity != null)
            {
                // Lecture valide : mémorisée, sauf si une entrée de moins d'une seconde existe.
                if (!_cache.TryGetValue(fichier, out KeyValuePair<string, float> pair)
                    || Time.realtimeSinceStartup - pair.Value >= 1f)
                {
                    _cache[fichier] = new KeyValuePair<string, float>(identity, Time.realtimeSinceStartup);
                }
            }
            else
            {
                _cache.Remove(fichier);
            }
        }
    }
}
