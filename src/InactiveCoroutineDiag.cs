using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// Diagnostic des erreurs de coroutine d'Unity ("Coroutine couldn't be started
    /// because the game object is inactive") : journalise chaque type de script qui
    /// lance une coroutine sur un objet inactif, avec la pile d'appel.
    /// </summary>
    internal static class InactiveCoroutineDiag
    {
        internal static bool Apply(Harmony h)
        {
            // Only the IEnumerator overload is traced. The string-name overloads are not.
            System.Reflection.MethodInfo start = AccessTools.Method(typeof(MonoBehaviour), "StartCoroutine",
                new Type[] { typeof(System.Collections.IEnumerator) });
            if (start == null) return false;
            h.Patch(start, prefix: new HarmonyMethod(typeof(InactiveCoroutineDiag), "Prefix"));
            return true;
        }

        static readonly HashSet<string> Seen = new HashSet<string>();

        static void Prefix(MonoBehaviour __instance)
        {
            try
            {
                // This prefix runs on every coroutine start, so active objects return before any
                // string work.
                if (__instance == null || __instance.gameObject.activeInHierarchy) return;
                // At most 21 script types, each logged once with the first inactive object seen.
                if (Seen.Count > 20) return;
                string type = __instance.GetType().FullName;
                if (!Seen.Add(type)) return;
                Plugin.Log.LogWarning("Diagnostic : coroutine lancée sur l'objet inactif « " + __instance.gameObject.name
                    + " » (" + type + "). Appelant : " + Pile.Caller(1, 5) + ".");
            }
            catch (Exception) { }
        }
    }
}
