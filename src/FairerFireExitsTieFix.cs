/*
 * Wraps the fire-exit placement routine in a prefix and a postfix that share one count through
 * __state. The prefix records how many props in the helper's static prop list are active, or -1
 * when the list cannot be read. If the postfix finds no new active prop, it scores every inactive
 * prop inside a DunGen tile by the gap between its path depth and the nearest recorded placement
 * depth. Ties are broken by distance to the nearest main entrance. The best prop is activated and
 * its depth appended to the placement list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// Fairer Fire Exits ne retient que les emplacements strictement les plus
    /// éloignés de l’entrée : quand tous sont à égalité, aucune sortie de
    /// secours n’est posée. Après son tirage, si aucune sortie n’a été ajoutée,
    /// on active l’emplacement libre le plus éloigné des sorties déjà prévues
    /// (à égalité, le plus loin de l’entrée principale) et on note sa profondeur.
    /// </summary>
    internal static class FairerFireExitsTieFix
    {
        /// <summary>
        /// Both fields are static on the helper type and are read with GetValue(null) on every
        /// call.
        /// </summary>
        private static FieldInfo _props;
        private static FieldInfo _placements;

        internal static bool Apply(Harmony h)
        {
            Type hlp = TypeIndex.Find("FairerFireExits.Patches.DungeonGeneratorHelper");
            if (hlp == null) return false;
            MethodInfo place = AccessTools.Method(hlp, "PlaceFireOptimally");
            _props = AccessTools.Field(hlp, "allFireProps");
            _placements = AccessTools.Field(hlp, "allExitPlacements");
            // All three members are required; if any is missing, nothing is patched.
            if (place == null || _props == null || _placements == null) return false;
            h.Patch(place, prefix: new HarmonyMethod(typeof(FairerFireExitsTieFix), nameof(Prefix)),
                postfix: new HarmonyMethod(typeof(FairerFireExitsTieFix), nameof(Postfix)));
            Plugin.Log.LogInfo("Fairer Fire Exits : sortie de secours posée même quand tous les emplacements sont à égalité avec l’entrée.");
            return true;
        }

        /// <summary>
        /// Counts entries whose GameObject is activeSelf. Non-Component and destroyed entries are
        /// not counted.
        /// </summary>
        private static int CountActive(IList props)
        {
            int n = 0;
            foreach (object o in props)
            {
                Component c = o as Component;
                if (c != null && c != null && c.gameObject.activeSelf) n++;
            }
            return n;
        }

        // Nombre de sorties déjà actives avant le tirage de Fairer.
        private static void Prefix(out int __state)
        {
            // -1 tells the postfix to do nothing when the list cannot be read or reading throws.
            __state = -1;
            try
            {
                IList props = _props.GetValue(null) as IList;
                if (props != null) __state = CountActive(props);
            }
            catch { }
        }

        private static void Postfix(int __state)
        {
            try
            {
                if (__state < 0) return;
                IList props = _props.GetValue(null) as IList;
                List<float> place = _placements.GetValue(null) as List<float>;
                if (props == null || place == null) return;
                // A higher active count means the normal placement succeeded.
                if (CountActive(props) > __state) return; // le tirage normal a posé la sortie
                // Positions des entrées principales de l’intérieur.
                List<Vector3> entrees = new List<Vector3>();
                foreach (SpawnSyncedObject s in UnityEngine.Object.FindObjectsOfType(typeof(SpawnSyncedObject)))
                {
                    if (s == null || s.spawnPrefab == null) continue;
                    EntranceTeleport e = s.spawnPrefab.GetComponent<EntranceTeleport>();
                    // A spawn counts as a main entrance when its teleport is id 0 and not the
                    // building side, or when its prefab name starts with that prefix.
                    if ((e != null && !e.isEntranceToBuilding && e.entranceId == 0) || s.spawnPrefab.name.StartsWith("EntranceTeleportA")) entrees.Add(s.transform.position);
                }
                Component best = null;
                float bestCusp = -1f, bestD = -1f, bestDepth = 0f;
                foreach (object o in props)
                {
                    Component c = o as Component;
                    if (c == null || c == null || c.gameObject.activeSelf) continue;
                    DunGen.Tile t = c.GetComponentInParent<DunGen.Tile>();
                    if (t == null) continue;
                    float d = t.Placement.NormalizedPathDepth;
                    // Starting at 100 means that with an empty placement list every candidate
                    // scores 100, so only entrance distance decides.
                    float cusp = 100f;
                    // Example: depth 0.8 with placements {0.2, 0.7} gives min(0.6, 0.1) = 0.1.
                    foreach (float e in place) cusp = Mathf.Min(cusp, Mathf.Abs(d - e));
                    // With no entrance found, dmin stays 0 for every candidate, so the first one
                    // with the best gap wins.
                    float dmin = 0f;
                    if (entrees.Count > 0)
                    {
                        dmin = float.MaxValue;
                        foreach (Vector3 e in entrees) dmin = Mathf.Min(dmin, Vector3.Distance(c.transform.position, e));
                    }
                    // Gaps within 0.0001 count as equal, and the larger entrance distance then
                    // wins. Because bestCusp starts at -1, the first eligible prop is always
                    // taken.
                    if (cusp > bestCusp + 0.0001f || (Mathf.Abs(cusp - bestCusp) <= 0.0001f && dmin > bestD))
                    {
                        best = c;
                        bestCusp = cusp;
                        bestD = dmin;
                        bestDepth = d;
                    }
                }
                // This happens when every prop is already active or none sits inside a Tile.
                if (best == null)
                {
                    Plugin.Log.LogWarning("Fairer Fire Exits n’a posé aucune sortie de secours et il ne reste aucun emplacement libre dans l’intérieur.");
                    return;
                }
                // The depth joins the same list that gaps are measured against, so any later run
                // of this postfix treats the new exit as already placed.
                place.Add(bestDepth);
                best.gameObject.SetActive(true);
                Plugin.Log.LogInfo("Sortie de secours : Fairer Fire Exits n’en posait aucune (tous les emplacements à égalité avec l’entrée, écart " + bestCusp.ToString("0.00") + ") : posée sur « " + best.name + " » de la pièce « " + best.GetComponentInParent<DunGen.Tile>().name + " », à " + bestD.ToString("0") + " m de l’entrée.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Correctif des sorties de secours (Fairer Fire Exits) : " + e.Message); }
        }
    }
}
