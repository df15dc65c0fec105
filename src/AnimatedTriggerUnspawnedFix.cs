/*
 * Stops the two animation server RPCs of AnimatedObjectTrigger from being sent while neither the
 * trigger nor any parent NetworkObject is spawned. Apply looks up both RPC methods and the
 * localPlayerTriggered field, binds a field accessor and puts one shared prefix on both RPCs.
 * During a live session, the prefix clears the flag and skips the RPC body whenever the object is
 * still unspawned.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    // Porte animée déclenchée avant l'apparition réseau de son objet : le message n'est pas
    // envoyé et la marque « déclenché par moi » (localPlayerTriggered) est effacée, sinon la
    // prochaine animation venue de l'autre joueur serait ignorée.
    internal static class AnimatedTriggerUnspawnedFix
    {
        /// <summary>
        /// Ref accessor to localPlayerTriggered, bound in Apply; Prefix writes through it, so
        /// Prefix relies on Apply having succeeded.
        /// </summary>
        private static AccessTools.FieldRef<AnimatedObjectTrigger, bool> _local;
        /// <summary>
        /// Shared counter for info and warning lines; only the first six are written, and the
        /// counter keeps rising after that.
        /// </summary>
        private static int _told;

        internal static bool Apply(Harmony h)
        {
            MethodInfo a = AccessTools.Method(typeof(AnimatedObjectTrigger), "UpdateAnimServerRpc");
            MethodInfo b = AccessTools.Method(typeof(AnimatedObjectTrigger), "UpdateAnimTriggerServerRpc");
            // Returns before any patch if one of the three members is missing, so the two RPCs are
            // patched together or not at all.
            if (a == null || b == null || AccessTools.Field(typeof(AnimatedObjectTrigger), "localPlayerTriggered") == null) return false;
            _local = AccessTools.FieldRefAccess<AnimatedObjectTrigger, bool>("localPlayerTriggered");
            HarmonyMethod hm = new HarmonyMethod(typeof(AnimatedTriggerUnspawnedFix), "Prefix") { priority = Priority.VeryHigh };
            h.Patch(a, prefix: hm);
            h.Patch(b, prefix: hm);
            return true;
        }

        private static bool Prefix(AnimatedObjectTrigger __instance)
        {
            try
            {
                if (__instance == null || __instance.IsSpawned) return true;
                NetworkManager net = NetworkManager.Singleton;
                if (net == null || !net.IsListening) return true;
                // includeInactive is true, so an owner on a disabled parent is still found; a
                // spawned owner means the RPC can be delivered, so it runs.
                NetworkObject owner = __instance.GetComponentInParent<NetworkObject>(true);
                if (owner != null && owner.IsSpawned) return true;

                _local(__instance) = false;
                if (_told++ < 6)
                {
                    Plugin.Log.LogInfo("Porte animée « " + __instance.gameObject.name + " » (" + (owner != null ? owner.gameObject.name : "?")
                        + ") déclenchée avant l'apparition réseau de son objet : effet joué ici, message pas envoyé (il n'irait nulle part) et marque « lancé par moi » effacée (sinon la prochaine animation de l'autre joueur était ignorée).");
                }
                // False skips the RPC body, so nothing is sent for this call.
                return false;
            }
            catch (Exception e) { if (_told++ < 6) Plugin.Log.LogWarning("AnimatedTriggerUnspawnedFix : " + e.Message); return true; }
        }
    }
}
