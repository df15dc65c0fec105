/*
 * Guards the NetworkBehaviour send-end methods for RPCs against sends from a behaviour that is not
 * spawned. Apply binds InternalOnNetworkSpawn to a delegate and puts one very-high-priority prefix
 * on each of __endSendServerRpc, __endSendClientRpc and __endSendRpc that exists. The prefix lets
 * spawned behaviours pass and calls the spawn delegate when the parent NetworkObject is already
 * spawned. Otherwise, when the object ID is 0, it disposes the buffer and skips the send. Say logs
 * each distinct message once, up to twelve lines shared with errors.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    // Message réseau envoyé par un composant pas encore apparu (numéro d'objet 0) :
    // si l'objet maître est déjà apparu, le composant est apparu à son tour avant l'envoi ;
    // sinon le message n'est pas envoyé.
    internal static class UnspawnedRpcFix
    {
        /// <summary>
        /// Open delegate over the instance method, so the behaviour is passed as its only argument.
        /// </summary>
        private static Action<NetworkBehaviour> _lateSpawn;
        private static int _told;
        private static readonly HashSet<string> Said = new HashSet<string>();

        internal static bool Apply(Harmony h)
        {
            MethodInfo spawn = AccessTools.Method(typeof(NetworkBehaviour), "InternalOnNetworkSpawn");
            if (spawn == null) return false;
            _lateSpawn = (Action<NetworkBehaviour>)Delegate.CreateDelegate(typeof(Action<NetworkBehaviour>), spawn);
            int n = 0;
            // Names that are not found are skipped; Apply succeeds if any one of them is patched.
            foreach (string name in new[] { "__endSendServerRpc", "__endSendClientRpc", "__endSendRpc" })
            {
                MethodInfo m = AccessTools.Method(typeof(NetworkBehaviour), name);
                if (m == null) continue;
                h.Patch(m, prefix: new HarmonyMethod(typeof(UnspawnedRpcFix), "Prefix") { priority = Priority.VeryHigh });
                n++;
            }
            return n > 0;
        }

        private static bool Prefix(NetworkBehaviour __instance, ref FastBufferWriter bufferWriter)
        {
            if (__instance == null || __instance.IsSpawned) return true;
            try
            {
                NetworkManager net = NetworkManager.Singleton;
                // With no live session, or during shutdown, the send goes ahead unchanged.
                if (net == null || !net.IsListening || net.ShutdownInProgress) return true;

                NetworkObject owner = __instance.GetComponentInParent<NetworkObject>(true);
                if (owner != null && owner.IsSpawned)
                {
                    // Composant sauté par Netcode à l'apparition de l'objet : on le fait apparaître maintenant.
                    _lateSpawn(__instance);
                    Say("2|" + __instance.GetType().Name + "|" + __instance.gameObject.name,
                        "Composant réseau « " + __instance.GetType().Name + " » de « " + Path(__instance.transform)
                        + " » sauté par Netcode à l'apparition (enfant éteint), maintenant utilisé : numéro d'objet "
                        + __instance.NetworkObjectId + " donné avant l'envoi (avant : message envoyé avec le numéro 0, perdu chez l'autre jeu).", null);
                    return true;
                }
                // A nonzero ID with no spawned owner is sent as is.
                if (__instance.NetworkObjectId != 0UL) return true;

                Say("1|" + __instance.GetType().Name + "|" + __instance.gameObject.name,
                    "Message réseau de « " + __instance.GetType().Name + " » sur « " + Path(__instance.transform)
                    + " » avant l'apparition de son objet : pas envoyé (il ne pouvait arriver nulle part, l'effet "
                    + "est déjà joué de chaque côté ; avant : « sent RPC while not spawned (id:0) » et "
                    + "« Deferred messages … key 0 »).", Environment.StackTrace);
                // The writer is passed by ref and disposed before returning false, which skips the
                // send.
                bufferWriter.Dispose();
                return false;
            }
            catch (Exception e)
            {
                if (_told++ < 12) Plugin.Log.LogWarning("UnspawnedRpcFix : " + e.Message);
                return true;
            }
        }

        private static void Say(string key, string text, string stack)
        {
            // Keys begin with 1 or 2, so the two cases for the same type and name are logged
            // separately; the counter grows only for new keys, and at twelve all logging ends.
            if (!Said.Add(key) || _told++ >= 12) return;
            if (stack != null)
            {
                string[] lines = stack.Split('\n');
                StringBuilder sb = new StringBuilder();
                // Keeps at most seven frames, skipping blank lines and frames of this class,
                // Environment and the send methods, each joined with " | ".
                for (int i = 0, k = 0; i < lines.Length && k < 7; i++)
                {
                    string l = lines[i].Trim();
                    if (l.Length == 0 || l.Contains("UnspawnedRpcFix") || l.Contains("System.Environment") || l.Contains("__endSend")) continue;
                    sb.Append(" | ").Append(l);
                    k++;
                }
                text += " Appelant :" + sb;
            }
            Plugin.Log.LogInfo(text);
        }

        private static string Path(Transform t)
        {
            string p = t.name;
            // Walks at most six parents, so the path holds up to seven names.
            for (int i = 0; t.parent != null && i < 6; i++) { t = t.parent; p = t.name + "/" + p; }
            return p;
        }
    }
}
