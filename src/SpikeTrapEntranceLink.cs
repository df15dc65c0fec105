/*
 * Before each call to SpikeRoofTrap.GetNearEntrance, finds every EntranceTeleport in the scene and
 * calls FindExitPoint on each whose exitScript is still null. Apply patches only when both methods
 * exist. The number of links made is logged for at most three calls. Any exception is logged as a
 * warning and swallowed, so GetNearEntrance still runs.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// Piège à pointes (SpikeRoofTrap) : GetNearEntrance lit entranceScript.exitScript,
    /// qui peut encore être vide. Avant chaque appel, les entrées sans exitScript sont
    /// reliées à leur sortie (EntranceTeleport.FindExitPoint).
    /// </summary>
    internal static class SpikeTrapEntranceLink
    {
        private static int _linked;

        internal static bool Apply(Harmony h)
        {
            var near = AccessTools.Method(typeof(SpikeRoofTrap), "GetNearEntrance");
            if (near == null || AccessTools.Method(typeof(EntranceTeleport), "FindExitPoint") == null) return false;
            h.Patch(near, prefix: new HarmonyMethod(typeof(SpikeTrapEntranceLink), "Prefix"));
            return true;
        }

        // S'exécute juste avant SpikeRoofTrap.GetNearEntrance.
        private static void Prefix()
        {
            try
            {
                var entrances = UnityEngine.Object.FindObjectsByType<EntranceTeleport>(FindObjectsSortMode.None);
                int linked = 0;
                foreach (EntranceTeleport e in entrances)
                {
                    // An entrance counts as linked only when FindExitPoint returns true.
                    if (e != null && e.exitScript == null && e.FindExitPoint()) linked++;
                }
                if (linked > 0)
                {
                    // _linked counts logged calls, not entrances, so a fourth call that links
                    // entrances logs nothing.
                    if (_linked++ < 3)
                    {
                        Plugin.Log.LogInfo("Piège à pointes : " + linked + " entrée(s) reliée(s) à leur sortie avant son démarrage (évite l'erreur GetNearEntrance).");
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Piège à pointes : liaison des entrées impossible (" + e.Message + ").");
            }
        }
    }
}
