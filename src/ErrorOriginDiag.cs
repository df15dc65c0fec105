using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// Diagnostic des erreurs de droits : capture la pile au moment où le jeu (ou un
    /// mod) écrit une erreur contenant "Only the owner can invoke"
    /// ou "Destroy a spawned NetworkObject on a non-host client".
    ///
    /// Pourquoi : le log ne dit pas QUELLE fonction provoque ces erreurs.
    /// On intercepte donc Debug.LogError et on journalise la pile d'appel.
    ///
    /// Tout est enveloppé dans des try/catch silencieux : ce ne doit JAMAIS changer
    /// un comportement du jeu. On ne lit que le message et la pile.
    /// </summary>
    internal static class ErrorOriginDiag
    {
        // Messages interceptés.
        static readonly string[] Watched =
        {
            "Only the owner can invoke",
            "Destroy a spawned NetworkObject on a non-host client",
        };

        // Compteur total pour borner le log même si les piles divergent.
        static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();

        /// <summary>
        /// Dedup keys from both Check and OnDestroyPrefix share this set, so each size limit below
        /// counts the other's entries too.
        /// </summary>
        static readonly HashSet<string> Seen = new HashSet<string>();
        /// <summary>
        /// Re-entry guard. Anything inside the logging block that reaches LogError again returns at
        /// once instead of recursing.
        /// </summary>
        static bool _inside;

        internal static bool Apply(Harmony h)
        {
            MethodInfo logErrorMsg = AccessTools.Method(typeof(UnityEngine.Debug), "LogError", new Type[] { typeof(object) });
            MethodInfo logErrorCtx = AccessTools.Method(typeof(UnityEngine.Debug), "LogError", new Type[] { typeof(object), typeof(UnityEngine.Object) });
            MethodInfo onDestroy = AccessTools.Method(typeof(NetworkObject), "OnDestroy");
            // Only the single-argument overload is required. The context overload and
            // NetworkObject.OnDestroy are patched only when found.
            if (logErrorMsg == null) return false;

            h.Patch(logErrorMsg,
                prefix: new HarmonyMethod(typeof(ErrorOriginDiag), "LogErrorPrefix"));
            if (logErrorCtx != null)
                h.Patch(logErrorCtx,
                    prefix: new HarmonyMethod(typeof(ErrorOriginDiag), "LogErrorContextPrefix"));
            // Destruction d'un NetworkObject chez un joueur non-hôte : on nomme l'objet et ses composants.
            if (onDestroy != null)
                h.Patch(onDestroy,
                    prefix: new HarmonyMethod(typeof(ErrorOriginDiag), "OnDestroyPrefix"));
            return true;
        }

        static void LogErrorPrefix(object message)
        {
            Check(message, null);
        }

        static void LogErrorContextPrefix(object message, UnityEngine.Object context)
        {
            Check(message, context);
        }

        static void Check(object message, UnityEngine.Object context)
        {
            if (_inside) return;
            // Only string messages are matched. Exceptions or other objects passed to LogError are
            // ignored.
            string m = message as string;
            if (m == null) return;
            string tag = null;
            for (int i = 0; i < Watched.Length; i++)
                if (m.IndexOf(Watched[i], StringComparison.Ordinal) >= 0) { tag = Watched[i]; break; }
            if (tag == null) return;

            _inside = true;
            try
            {
                int n;
                Counts.TryGetValue(tag, out n);
                Counts[tag] = ++n;
                // The counter grows even for duplicates. After 2000 hits of one tag, or once the
                // shared set holds more than 400 keys, no stack trace is built at all.
                if (n > 2000 || Seen.Count > 400) return;

                // 3 : on saute LogError et le patch lui-même.
                string stack = new StackTrace(3, false).ToString();
                // Début de la pile comme clé de déduplication.
                string key = tag + "|" + (stack.Length > 300 ? stack.Substring(0, 300) : stack);
                if (!Seen.Add(key)) return;

                Plugin.Log.LogWarning("Diagnostic : origine de l'erreur « " + tag + " »"
                    + (context != null ? " (objet « " + context.name + " »)" : "") + " :\n" + stack);
            }
            catch (Exception)
            {
                // Ne jamais perturber le jeu pour un diagnostic.
            }
            finally
            {
                _inside = false;
            }
        }

        static void OnDestroyPrefix(NetworkObject __instance)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                // Logged only on a connected client that is not the server and not shutting down.
                if (nm == null || !nm.IsListening || nm.IsServer || nm.ShutdownInProgress) return;
                if (__instance == null || !__instance.IsSpawned) return;
                bool? isScene = __instance.IsSceneObject;
                // IsSceneObject is nullable. Only true skips, so an unknown value is still logged.
                if (isScene == true) return;
                string objName = __instance.gameObject.name;
                // One line per object name. Once the shared set holds more than 60 keys, destroys
                // are no longer logged.
                if (Seen.Count > 60 || !Seen.Add("destroy:" + objName)) return;
                List<string> comps = new List<string>();
                foreach (Component c in __instance.GetComponents<Component>())
                {
                    if (c == null) continue;
                    if (c is Transform || c is NetworkObject) continue;
                    comps.Add(c.GetType().FullName);
                }
                Plugin.Log.LogWarning("Diagnostic : l'objet réseau « " + objName + " » (n° " + __instance.NetworkObjectId + ") est détruit chez ce joueur alors que seul l'hôte peut le faire. Composants : " + String.Join(", ", comps.ToArray()) + ".");
            }
            catch (Exception) { }
        }
    }
}
