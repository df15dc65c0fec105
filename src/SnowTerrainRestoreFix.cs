/*
 * Records a terrain's state each time a non-public static Meshify(Terrain, …) turns it into a
 * GameObject, and restores it later. The prefix snapshots drawHeightmap, treeDistance, collider
 * enabled and renderingLayerMask into an Etat passed through __state. The postfix attaches the
 * returned GameObject and queues the record. Remettre runs after ResetSnowVariables and before
 * SetupLevelForSnow. It restores each queued terrain, destroys its mesh copy, and empties the
 * queue. Nothing is patched unless both types and all three methods are found.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex;

internal static class SnowTerrainRestoreFix
{
    /// <summary>
    /// This log counter is shared by the info and warning messages, and _told++ &lt; 6 lets through
    /// counts 0 to 5, so six messages in total.
    /// </summary>
    static int _told;

    internal static bool Apply(Harmony h)
    {
        Type terraMesh = TypeIndex.Find("TerraMesh.TerraMeshExtensions");
        Type levelManipulator = TypeIndex.Find("VoxxWeatherPlugin.Behaviours.LevelManipulator");
        if (terraMesh == null || levelManipulator == null) return false;

        MethodInfo meshify = null;
        // Matches on name, three parameters and Terrain first. If several overloads match, the
        // last one found wins.
        foreach (var m in terraMesh.GetMethods(BindingFlags.NonPublic | BindingFlags.Static))
            if (m.Name == "Meshify" && m.GetParameters().Length == 3 && m.GetParameters()[0].ParameterType == typeof(Terrain))
                meshify = m;

        var reset = AccessTools.Method(levelManipulator, "ResetSnowVariables");
        var setup = AccessTools.Method(levelManipulator, "SetupLevelForSnow");
        if (meshify == null || reset == null || setup == null) return false;

        h.Patch(meshify, prefix: new HarmonyMethod(typeof(SnowTerrainRestoreFix), nameof(AvantMeshify)),
            postfix: new HarmonyMethod(typeof(SnowTerrainRestoreFix), nameof(ApresMeshify)));
        h.Patch(reset, postfix: new HarmonyMethod(typeof(SnowTerrainRestoreFix), nameof(Remettre)));
        // Restoring before setup means a new snow pass starts from restored terrains even without
        // a reset in between. The second of two back-to-back calls finds an empty list.
        h.Patch(setup, prefix: new HarmonyMethod(typeof(SnowTerrainRestoreFix), nameof(Remettre)));
        return true;
    }

    /// <summary>
    /// Snapshot of one terrain: its flags, tree distance, layer mask, and Copie, which is the
    /// GameObject Meshify returned.
    /// </summary>
    sealed class Etat { internal Terrain T; internal bool Draw; internal float Arbres; internal bool Coll; internal uint Couches; internal GameObject Copie; }

    /// <summary>
    /// Gets entries only when both the terrain and Meshify's result are non-null, and Remettre
    /// empties it.
    /// </summary>
    static readonly List<Etat> _etats = new();

    /// <summary>Avant que le terrain ne soit transformé en maillage : on note l'état dans lequel il a été pris.</summary>
    static void AvantMeshify(Terrain terrain, out Etat __state)
    {
        __state = null;
        if (terrain == null) return;
        // Without a collider, Coll is recorded as false, and restoring then skips the collider.
        var col = terrain.GetComponent<TerrainCollider>();
        __state = new Etat
        {
            T = terrain, Draw = terrain.drawHeightmap, Arbres = terrain.treeDistance,
            Coll = col != null && col.enabled, Couches = terrain.renderingLayerMask,
        };
    }

    static void ApresMeshify(GameObject __result, Etat __state)
    {
        // If Meshify returned null, the snapshot is dropped and that terrain is never restored.
        if (__state == null || __result == null) return;
        __state.Copie = __result;
        _etats.Add(__state);
    }

    /// <summary>Fin ou début d'une neige : chaque terrain noté est remis dans l'état où il a été pris, sa copie en maillage est retirée.</summary>
    static void Remettre()
    {
        if (_etats.Count == 0) return;
        int nb = 0;
        foreach (var e in _etats)
        {
            try
            {
                // A destroyed terrain is skipped, and so its copy is not destroyed here either.
                if (e.T == null) continue;
                e.T.drawHeightmap = e.Draw;
                e.T.treeDistance = e.Arbres;
                e.T.renderingLayerMask = e.Couches;
                var col = e.T.GetComponent<TerrainCollider>();
                if (col != null) col.enabled = e.Coll;
                // Unity's Object.Destroy takes effect at the end of the frame, not immediately.
                if (e.Copie != null) UnityEngine.Object.Destroy(e.Copie);
                nb++;
                if (_told++ < 6) Plugin.Log.LogInfo($"Neige (LethalElements) : terrain « {e.T.name} » remis comme à l'atterrissage et sa copie en maillage retirée, pour que la neige suivante du même jour le retrouve (sinon « No ground objects to render snow on! », essai lot17i sur Vow).");
            }
            catch (Exception ex) { if (_told++ < 6) Plugin.Log.LogWarning($"SnowTerrainRestoreFix : {ex.Message}"); }
        }
        // Cleared even when entries were skipped or threw, so each record is applied at most once.
        _etats.Clear();
    }
}
