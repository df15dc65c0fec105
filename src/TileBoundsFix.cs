/*
 * Runs as a prefix before the round finishes generating its level. It walks every active DunGen
 * Tile in the scene and compares the tile's Bounds property with the combined bounds of its active
 * child renderers. When any axis of the stored box is both more than twice the renderer box and
 * over 20 m larger, the tile's RecalculateBounds is invoked and the sizes before and after are
 * logged. The tile type and both members are resolved by reflection in Apply, which installs the
 * prefix only when all are found.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using DunGen;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // Boîte fausse d'une pièce de DunGen : avant FinishGeneratingLevel, toute boîte qui dépasse de beaucoup
    // (plus du double et plus de 20 m sur un axe) celle des rendus actifs de la pièce est recalculée.
    internal static class TileBoundsFix
    {
        static Type _tileT;
        static PropertyInfo _bounds;
        static MethodInfo _recalc;

        internal static bool Apply(Harmony h)
        {
            _tileT = TypeIndex.Find("DunGen.Tile");
            if (_tileT == null) return false;
            _bounds = AccessTools.Property(_tileT, "Bounds");
            _recalc = AccessTools.Method(_tileT, "RecalculateBounds");
            var target = AccessTools.Method(typeof(RoundManager), "FinishGeneratingLevel");
            if (_bounds == null || _recalc == null || target == null) return false;
            h.Patch(target, prefix: new HarmonyMethod(typeof(TileBoundsFix), nameof(Prefix)));
            return true;
        }

        static void Prefix()
        {
            try
            {
                foreach (var tile in UnityEngine.Object.FindObjectsOfType(_tileT))
                {
                    var comp = (Component)tile;
                    var bounds = (Bounds)_bounds.GetValue(tile, null);
                    var live = default(Bounds);
                    bool any = false;
                    foreach (var r in comp.GetComponentsInChildren<Renderer>(false))
                    {
                        if (!any) { live = r.bounds; any = true; continue; }
                        live.Encapsulate(r.bounds);
                    }
                    // A tile with no active renderer has nothing to compare against, so it keeps
                    // its box.
                    if (!any) continue;
                    bool tooBig = false;
                    // Both tests must hold on the same axis. A stored 60 m against 25 m of
                    // renderers passes (60 > 50 and 35 > 20). A stored 30 m against 12 m is more
                    // than double but only 18 m larger, so it is kept.
                    for (int i = 0; i < 3; i++)
                        if (bounds.size[i] > 2f * live.size[i] && bounds.size[i] - live.size[i] > 20f) { tooBig = true; break; }
                    if (!tooBig) continue;
                    // The tile computes its new box itself; the renderer box only decides whether
                    // to ask it to.
                    _recalc.Invoke(tile, null);
                    var after = (Bounds)_bounds.GetValue(tile, null);
                    Plugin.Log.LogInfo("DunGen : boîte fausse de la pièce « " + comp.name + " » recalculée ("
                        + bounds.size.ToString("F0") + " centrée " + bounds.center.ToString("F0") + " → "
                        + after.size.ToString("F0") + " centrée " + after.center.ToString("F0") + ").");
                }
            }
            catch (Exception x) { Plugin.Log.LogWarning("DunGen : recalcul des boîtes de pièces impossible : " + x.Message); }
        }
    }
}
