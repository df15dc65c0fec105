/*
 * Before each floor generation, this prefix runs first and scans every LODGroup Unity has loaded,
 * including inactive ones and assets, recording for each renderer the groups that list it. For a
 * renderer that two or more groups list, one group keeps it: the deepest group whose transform is
 * the renderer's own or an ancestor, or the first group seen if none is. Every other group has
 * that renderer removed from all its LOD levels through SetLODs. Groups already read in an earlier
 * call are skipped by instance id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // Un rendu rangé dans plusieurs groupes de niveau de détail n'est laissé qu'au groupe le plus proche
    // (le plus profond de ses parents) ; les autres groupes le perdent.
    internal static class LodGroupDuplicateFix
    {
        /// <summary>
        /// Only groups first met in the current call enter the renderer map, so sharing is detected
        /// among those groups alone.
        /// </summary>
        static readonly HashSet<int> Seen = new HashSet<int>();
        static int _fixedTotal;

        internal static bool Apply(Harmony h)
        {
            var target = AccessTools.Method(typeof(RoundManager), "GenerateNewFloor");
            if (target == null) return false;
            h.Patch(target, prefix: new HarmonyMethod(typeof(LodGroupDuplicateFix), nameof(Prefix)) { priority = Priority.First });
            return true;
        }

        static void Prefix()
        {
            try
            {
                var sw = Stopwatch.StartNew();
                var seen = new Dictionary<Renderer, List<LODGroup>>();
                int n = 0;
                foreach (var g in Resources.FindObjectsOfTypeAll<LODGroup>())
                {
                    if (g == null || !Seen.Add(g.GetInstanceID())) continue;
                    n++;
                    foreach (var lod in g.GetLODs())
                    {
                        if (lod.renderers == null) continue;
                        foreach (var r in lod.renderers)
                        {
                            if (r == null) continue;
                            if (!seen.TryGetValue(r, out var list)) seen[r] = list = new List<LODGroup>(1);
                            // A group that lists the same renderer in several of its own levels is
                            // recorded once, so only sharing across groups counts.
                            if (!list.Contains(g)) list.Add(g);
                        }
                    }
                }
                var target = new Dictionary<LODGroup, HashSet<Renderer>>();
                foreach (var kv in seen)
                {
                    if (kv.Value.Count < 2) continue;
                    LODGroup keep = null;
                    int best = -1;
                    foreach (var g in kv.Value)
                    {
                        // Only groups on the renderer's own object or on one of its ancestors
                        // compete.
                        if (!kv.Key.transform.IsChildOf(g.transform)) continue;
                        int depth = 0;
                        // Depth counts transforms up to the root. A group on Root/A/B scores 3 and
                        // beats one on Root/A, which scores 2. On a tie, the first group met is
                        // kept.
                        for (var t = g.transform; t != null; t = t.parent) depth++;
                        if (depth > best) { best = depth; keep = g; }
                    }
                    // If no group is an ancestor of the renderer, the first group that listed it
                    // keeps it.
                    if (keep == null) keep = kv.Value[0];
                    foreach (var g in kv.Value)
                    {
                        if (g == keep) continue;
                        if (!target.TryGetValue(g, out var set)) target[g] = set = new HashSet<Renderer>();
                        set.Add(kv.Key);
                    }
                }
                if (target.Count == 0) return;
                int removed = 0;
                var where = new List<string>();
                foreach (var kv in target)
                {
                    // GetLODs returns LOD structs, so the edited renderer arrays take effect only
                    // when they are passed back through SetLODs.
                    var lods = kv.Key.GetLODs();
                    for (int i = 0; i < lods.Length; i++)
                    {
                        if (lods[i].renderers == null) continue;
                        var kept = new List<Renderer>(lods[i].renderers.Length);
                        foreach (var r in lods[i].renderers)
                        {
                            // Null entries stay where they are; only renderers marked for this
                            // group are removed and counted.
                            if (r != null && kv.Value.Contains(r)) removed++;
                            else kept.Add(r);
                        }
                        lods[i].renderers = kept.ToArray();
                    }
                    kv.Key.SetLODs(lods);
                    // At most four group names are collected for the log example.
                    if (where.Count < 4)
                        where.Add(kv.Key.transform.root.name + "/" + kv.Key.name);
                }
                _fixedTotal += removed;
                Plugin.Log.LogInfo("Groupes de niveau de détail : " + removed + " pièce(s) rangée(s) dans deux groupes laissée(s) au seul groupe le plus proche, dans "
                    + target.Count + " groupe(s) (ex. " + string.Join(", ", where.ToArray())
                    + ") ; " + n + " groupes lus en " + sw.ElapsedMilliseconds + " ms.");
            }
            catch (Exception x) { Plugin.Log.LogWarning("Groupes de niveau de détail : " + x.GetType().Name + " : " + x.Message); }
        }
    }
}
