/*
 * Samples the client's network state after each attempt to join, to trace reconnections that fail.
 * A postfix on the two join entry points numbers the attempt and starts a coroutine on the plugin.
 * Every 5 seconds of real time, from 0 to 90, the coroutine writes a state line through
 * NetDiag.Write and logs it at 0, 30 and 90 seconds. Sampling stops once the client is connected
 * and at least 10 seconds have passed.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace PeldaRex
{
    internal static class ReconnectDiag
    {
        /// <summary>
        /// Shared by both patched methods; each call takes the next number, so overlapping watches
        /// stay apart in the output.
        /// </summary>
        private static int _attempt;

        internal static bool Apply(Harmony h)
        {
            MethodInfo start = AccessTools.Method(typeof(MenuManager), "StartAClient");
            MethodInfo join = AccessTools.Method(typeof(GameNetworkManager), "JoinLobby");
            if (start == null && join == null) return false;
            HarmonyMethod post = new HarmonyMethod(typeof(ReconnectDiag), "Postfix");
            if (start != null) h.Patch(start, postfix: post);
            if (join != null) h.Patch(join, postfix: post);
            return true;
        }

        private static void Postfix(MethodBase __originalMethod)
        {
            if (Plugin.Instance == null) return;
            _attempt++;
            Plugin.Instance.StartCoroutine(Watch(_attempt, __originalMethod.Name));
        }

        private static IEnumerator Watch(int n, string how)
        {
            // t runs 0, 5, …, 90, giving at most 19 samples; WaitForSecondsRealtime keeps the
            // spacing independent of the game's time scale.
            for (int t = 0; t <= 90; t += 5)
            {
                string state;
                try { state = State(); }
                catch (Exception ex) { state = "état illisible (" + ex.Message + ")"; }
                NetDiag.Write("[Rejoindre n° " + n + ", " + how + ", +" + t + " s] " + state);
                if (t == 0 || t == 30 || t == 90) Plugin.Log.LogInfo("Diagnostic rejoindre n° " + n + " (+" + t + " s) : " + state);
                NetworkManager nm = NetworkManager.Singleton;
                // The t >= 10 condition guarantees three samples (0, 5 and 10) even when the
                // client is already connected.
                if (nm != null && nm.IsConnectedClient && t >= 10) yield break;
                yield return new WaitForSecondsRealtime(5f);
            }
        }

        private static string State()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null) return "pas de NetworkManager";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("client=" + nm.IsClient + " connecté=" + nm.IsConnectedClient + " écoute=" + nm.IsListening + " arrêt en cours=" + nm.ShutdownInProgress);
            object transport = nm.NetworkConfig != null ? nm.NetworkConfig.NetworkTransport : null;
            sb.Append(" transport=" + (transport != null ? transport.GetType().Name : "aucun"));
            UnityTransport t = transport as UnityTransport;
            if (t != null) sb.Append(" adresse=" + t.ConnectionData.Address + ":" + t.ConnectionData.Port);
            GameNetworkManager gnm = GameNetworkManager.Instance;
            if (gnm != null)
            {
                // Reports every bool instance field whose lowercase name contains one of the
                // listed fragments, so matching flags show up without being named in code.
                foreach (FieldInfo f in typeof(GameNetworkManager).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    string n = f.Name.ToLowerInvariant();
                    if (f.FieldType == typeof(bool) && (n.Contains("connect") || n.Contains("approval") || n.Contains("starting") || n.Contains("leav")))
                        sb.Append(" " + f.Name + "=" + f.GetValue(gnm));
                }
            }
            return sb.ToString();
        }
    }
}
