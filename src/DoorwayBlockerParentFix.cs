/*
 * While a doorway's objects are processed, a NetworkObject that is not yet spawned and gets
 * reparented has its new parent written straight into Netcode's cached parent field, and the
 * original parent-change handler is skipped for it. Enter and Leave bracket ProcessDoorwayObjects
 * with a per-thread flag that ParentChanged checks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using DunGen;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// Pendant Doorway.ProcessDoorwayObjects, un NetworkObject pas encore engendré qui change de
    /// parent (mur de bouchage) n'est pas traité par NetworkObject.OnTransformParentChanged : son
    /// nouveau parent est seulement enregistré dans m_CachedParent, et l'objet reste sous sa porte.
    /// </summary>
    internal static class DoorwayBlockerParentFix
    {
        /// <summary>
        /// Cleaned object names already logged, so each blocker is reported once.
        /// </summary>
        private static readonly HashSet<string> Said = new HashSet<string>();
        /// <summary>
        /// Per-thread, so only reparenting on the thread running the doorway pass is affected.
        /// </summary>
        [ThreadStatic] private static bool _inDoorway;
        private static AccessTools.FieldRef<NetworkObject, Transform> _cached;

        internal static bool Apply(Harmony h)
        {
            MethodInfo process = AccessTools.Method(typeof(Doorway), "ProcessDoorwayObjects");
            MethodInfo onChanged = AccessTools.Method(typeof(NetworkObject), "OnTransformParentChanged");
            // All three members must exist before anything is patched; otherwise nothing changes
            // and false is returned.
            if (process == null || onChanged == null || AccessTools.Field(typeof(NetworkObject), "m_CachedParent") == null) return false;
            _cached = AccessTools.FieldRefAccess<NetworkObject, Transform>("m_CachedParent");
            h.Patch(process, prefix: new HarmonyMethod(typeof(DoorwayBlockerParentFix), "Enter"),
                     finalizer: new HarmonyMethod(typeof(DoorwayBlockerParentFix), "Leave"));
            // Priority.First puts this prefix ahead of other prefixes on the same method.
            h.Patch(onChanged, prefix: new HarmonyMethod(typeof(DoorwayBlockerParentFix), "ParentChanged") { priority = Priority.First });
            return true;
        }

        private static void Enter() { _inDoorway = true; }
        /// <summary>
        /// As a finalizer it clears the flag even if processing throws, and returns the exception
        /// so it still propagates.
        /// </summary>
        private static Exception Leave(Exception __exception) { _inDoorway = false; return __exception; }

        private static bool ParentChanged(NetworkObject __instance)
        {
            // Outside a doorway pass, or for a null or spawned object, the original handler runs
            // as usual.
            if (!_inDoorway || __instance == null || __instance.IsSpawned) return true;
            Transform cible = __instance.transform.parent;
            _cached(__instance) = cible;
            // Stripping "(Clone)" makes copies of one prefab share a single log entry.
            string o = __instance.gameObject.name.Replace("(Clone)", "").Trim();
            if (Said.Add(o))
                Plugin.Log.LogInfo("DunGen : mur de bouchage « " + o + " » (objet réseau jamais posé) rangé sous sa porte « "
                    + (cible != null ? cible.name : "aucune") + " » comme le veut l'intérieur (Netcode l'aurait laissé hors de la porte).");
            // Returning false skips the original OnTransformParentChanged, so the object keeps the
            // parent it was just given.
            return false;
        }
    }
}
