using System;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    // « TryCommitTransformToServer » peut être appelée sur un client pour un
    // « NetworkTransform » dont la position est décidée par le serveur : « Server authoritative
    // NetworkTransform can only be updated by the server! ». Sur un client, quand le
    // NetworkTransform est sous l'autorité du serveur, l'envoi est sauté ; sinon l'original tourne.
    internal static class ClientCommitServerAuthorityFix
    {
        private static MethodInfo _serveurDecide;
        private static bool _dit;

        internal static bool Apply(Harmony h)
        {
            var nt = TypeIndex.Find("Unity.Netcode.Components.NetworkTransform");
            if (nt == null) return false;
            var commit = AccessTools.Method(nt, "TryCommitTransformToServer",
                new[] { typeof(Transform), typeof(double) });
            // This is invoked by reflection on the instance. It must return bool because Prefix
            // casts the result.
            _serveurDecide = AccessTools.Method(nt, "OnIsServerAuthoritative");
            if (commit == null || _serveurDecide == null || _serveurDecide.ReturnType != typeof(bool)) return false;
            h.Patch(commit, prefix: new HarmonyMethod(typeof(ClientCommitServerAuthorityFix), nameof(Prefix)));
            return true;
        }

        private static bool Prefix(NetworkBehaviour __instance)
        {
            try
            {
                // The server or host always runs the original. Only clients are filtered.
                if (__instance == null || __instance.IsServer) return true;
                // A client-authoritative transform on a client keeps committing normally.
                if (!(bool)_serveurDecide.Invoke(__instance, null)) return true;
                if (!_dit)
                {
                    _dit = true;
                    Plugin.Log.LogInfo("« " + __instance.name + " » : position décidée par le serveur, "
                        + "pas envoyée par ce joueur (avant : « Server authoritative NetworkTransform can "
                        + "only be updated by the server! » au lâcher d'un chat de NeedyCats, B-355).");
                }
                // A failure, including the bool cast, lets the original run.
                return false;
            }
            catch (Exception) { return true; }
        }
    }
}
