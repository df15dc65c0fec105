/*
 * Runs after level generation and after the ship lands, whichever of the two can be patched. Each
 * run walks every particle system, including inactive ones. For each one whose sub-emitter module
 * is enabled, it clears the stop action of every child system. Distinct parent/child pairs are
 * logged up to a fixed cap, and a static counter keeps a running total across runs.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // Unity n'exécute pas l'action d'arrêt d'un sous-émetteur (« Sub-emitters may not use stop actions »). Correctif : à la fin de la génération du niveau et à l'atterrissage de la navette, tous les systèmes de particules (inactifs compris) sont parcourus, et l'action d'arrêt de chaque sous-émetteur qui en porte une passe à « aucune ».
    internal static class SousEmetteursArretFix
    {
        private static int _total;
        private static readonly HashSet<string> Dits = new HashSet<string>();

        internal static bool Apply(Harmony h)
        {
            var genere = AccessTools.Method(typeof(RoundManager), nameof(RoundManager.FinishGeneratingLevel));
            var navette = AccessTools.Method(typeof(StartOfRound), "OnShipLandedMiscEvents");
            // Patching goes ahead when at least one hook exists; only when both are missing does
            // Apply report failure.
            if (genere == null && navette == null) return false;
            var patch = new HarmonyMethod(typeof(SousEmetteursArretFix), nameof(Parcourir));
            if (genere != null) h.Patch(genere, postfix: patch);
            if (navette != null) h.Patch(navette, postfix: patch);
            return true;
        }

        private static void Parcourir()
        {
            try
            {
                int corrige = 0;
                // The true argument includes inactive objects, so systems switched on later are
                // fixed as well.
                foreach (var parent in UnityEngine.Object.FindObjectsOfType<ParticleSystem>(true))
                {
                    var sous = parent.subEmitters;
                    if (!sous.enabled) continue;
                    for (int i = 0; i < sous.subEmittersCount; i++)
                    {
                        var enfant = sous.GetSubEmitterSystem(i);
                        if (enfant == null) continue;
                        if (enfant.main.stopAction == ParticleSystemStopAction.None) continue;
                        // The main module is a struct proxy, so setting stopAction on this copy
                        // writes through to the child system.
                        var main = enfant.main;
                        var etait = main.stopAction;
                        main.stopAction = ParticleSystemStopAction.None;
                        corrige++;
                        string chemin = Chemin(parent.transform);
                        // Adding to Dits returns false for a pair already logged. Once 15 pairs
                        // are recorded, per-emitter lines stop, but corrige still counts every
                        // change.
                        if (Dits.Count < 15 && Dits.Add(chemin + "|" + enfant.name))
                            Plugin.Log.LogInfo($"Particules : sous-émetteur « {enfant.name} » de « {chemin} » : action d'arrêt « {etait} » mise à « aucune » (Unity ne l'exécute pas pour un sous-émetteur ; « Sub-emitters may not use stop actions », B-339).");
                    }
                }
                // _total is static and grows on each run, so it sums corrections over the whole
                // session.
                if (corrige > 0) { _total += corrige; Plugin.Log.LogInfo($"Particules : {corrige} sous-émetteur(s) corrigé(s) ici ({_total} depuis le lancement, B-339)."); }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Particules : sous-émetteurs pas parcourus ({ex.Message}, B-339)."); }
        }

        private static string Chemin(Transform t)
        {
            string chemin = t.name;
            // At most five ancestors are prepended, e.g. Spark under Torch under Room gives
            // "Room/Torch/Spark (scène …)"; the scene name is read from the last transform
            // reached.
            for (int i = 0; t.parent != null && i < 5; i++) { t = t.parent; chemin = t.name + "/" + chemin; }
            return chemin + " (scène " + t.gameObject.scene.name + ")";
        }
    }
}
