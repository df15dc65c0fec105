/*
 * Before RoundManager.GetOutsideAINodes runs, counts destroyed or null entries across the three
 * outside node arrays. If any are found, all three are set to null and the count is logged, up to
 * 20 times. Exceptions are logged and swallowed, so the patched method still runs.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex;

internal static class StaleOutsideNodesFix
{
    static int _dits;

    internal static bool Apply(Harmony h)
    {
        var m = AccessTools.Method(typeof(RoundManager), nameof(RoundManager.GetOutsideAINodes));
        if (m == null) return false;
        h.Patch(m, prefix: new HarmonyMethod(typeof(StaleOutsideNodesFix), nameof(Prefix)));
        return true;
    }

    static void Prefix(RoundManager __instance)
    {
        try
        {
            // Unity's overloaded == makes destroyed objects compare equal to null. Example: two
            // dead nodes in outsideAINodes and none elsewhere gives 2.
            int morts = Morts(__instance.outsideAINodes) + Morts(__instance.outsideAIDryNodes) + Morts(__instance.outsideAIWaterNodes);
            if (morts == 0) return;
            // All three arrays are cleared together, even when only one holds dead entries.
            __instance.outsideAINodes = null;
            __instance.outsideAIDryNodes = null;
            __instance.outsideAIWaterNodes = null;
            if (_dits++ < 20)
                Plugin.Log.LogInfo($"Points de passage dehors : {morts} points détruits (lune précédente) encore dans les listes sur {(StartOfRound.Instance != null && StartOfRound.Instance.currentLevel != null ? StartOfRound.Instance.currentLevel.PlanetName : "?")} : listes refaites.");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Points de passage dehors : {e.Message}"); }
    }

    static int Morts(GameObject[] a)
    {
        // A missing array counts as zero dead entries.
        if (a == null) return 0;
        int n = 0;
        for (int i = 0; i < a.Length; i++) if (a[i] == null) n++;
        return n;
    }
}
