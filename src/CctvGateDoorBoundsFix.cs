using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeldaRex
{
    // LethalCCTV: the main entrance lockdown gate (inside) is placed and sized from
    // LockdownGateSpawner.MeasureDoorway(door). That measure took the first renderer under the door,
    // hidden ones included: a small hidden piece 60 cm in front of the door, so the gate stood
    // there, too narrow and too low. The measure becomes the bounds of the door's visible renderers
    // (active, enabled, not shadows-only); with none, the mod's answer is kept. On every player.
    internal static class CctvGateDoorBoundsFix
    {
        private static bool _told;

        internal static bool Apply(Harmony h)
        {
            Type spawner = TypeIndex.Find("Y4NGZCompany.Facility.Lockdown.LockdownGateSpawner");
            MethodInfo measure = spawner == null ? null : AccessTools.Method(spawner, "MeasureDoorway", new[] { typeof(Transform) });
            if (measure == null || measure.ReturnType != typeof(Bounds))
            {
                return false;
            }
            h.Patch(measure, postfix: new HarmonyMethod(typeof(CctvGateDoorBoundsFix), nameof(Postfix)));
            return true;
        }

        private static void Postfix(Transform __0, ref Bounds __result)
        {
            try
            {
                if (__0 == null)
                {
                    return;
                }
                Bounds seen = default(Bounds);
                bool any = false;
                // false: renderers on inactive objects are left out.
                foreach (Renderer r in __0.GetComponentsInChildren<Renderer>(false))
                {
                    if (r == null || !r.enabled || r.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
                    {
                        continue;
                    }
                    if (!any) { seen = r.bounds; any = true; }
                    else seen.Encapsulate(r.bounds);
                }
                if (!any)
                {
                    return;
                }
                if (!_told)
                {
                    _told = true;
                    Plugin.Log.LogInfo("LethalCCTV : grille du confinement mesurée sur les parties visibles de la porte « " + __0.name + " » (" + seen.size.ToString("F2") + " m au lieu de " + __result.size.ToString("F2") + " m) : posée contre la porte, à sa taille.");
                }
                __result = seen;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("LethalCCTV (grille du confinement) : " + e.Message + " ; mesure du mod gardée.");
            }
        }
    }
}
