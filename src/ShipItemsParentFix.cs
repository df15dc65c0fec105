using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    // Sur un client qui reçoit les éléments du vaisseau de l'hôte, les objets
    // sont rangés dans les meubles pendant SyncShipUnlockablesClientRpc. La
    // synchro automatique de parent de chaque objet est coupée le temps de
    // l'appel, puis rétablie au finalizer (plus d'erreur « reparent »).
    static class ShipItemsParentFix
    {
        internal static bool Apply(Harmony h)
        {
            System.Reflection.MethodInfo m = AccessTools.Method(
                typeof(StartOfRound), "SyncShipUnlockablesClientRpc");
            if (m == null)
                return false;
            h.Patch(m,
                prefix: new HarmonyMethod(typeof(ShipItemsParentFix), "Prefix"),
                finalizer: new HarmonyMethod(typeof(ShipItemsParentFix), "Finalizer"));
            return true;
        }

        // Objets dont la synchro de parent a été coupée par le prefix.
        static readonly List<NetworkObject> _switched = new List<NetworkObject>();

        static void Prefix()
        {
            // Reset on every call, so the finalizer only restores objects switched by this call.
            _switched.Clear();
            NetworkManager nm = NetworkManager.Singleton;
            // Only pure clients; on the host the list stays empty and the finalizer does nothing.
            if (nm == null || nm.IsServer || !nm.IsClient)
                return;
            foreach (GrabbableObject g in Object.FindObjectsOfType<GrabbableObject>())
            {
                NetworkObject no = g != null ? g.NetworkObject : null;
                // Objects whose sync is already off are skipped, so the finalizer never turns on a
                // sync it did not cut.
                if (no == null || !no.AutoObjectParentSync)
                    continue;
                no.AutoObjectParentSync = false;
                _switched.Add(no);
            }
        }

        /// <summary>
        /// Runs even when the RPC throws. Returning __exception rethrows it unchanged after sync is
        /// restored.
        /// </summary>
        static System.Exception Finalizer(System.Exception __exception)
        {
            foreach (NetworkObject no in _switched)
            {
                if (no != null)
                    no.AutoObjectParentSync = true;
            }
            if (_switched.Count > 0)
                Plugin.Log.LogInfo("Arrivée : " + _switched.Count
                    + " objet(s) de mods rangé(s) dans le vaisseau comme les objets"
                    + " du jeu (plus d'erreur « reparent »).");
            _switched.Clear();
            return __exception;
        }
    }
}
