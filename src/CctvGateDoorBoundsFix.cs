using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeldaRex
{
    // LethalCCTV : la grille du confinement de l'entrée principale (côté intérieur) est posée et
    // dimensionnée d'après LockdownGateSpawner.MeasureDoorway(porte). Cette mesure prenait le premier
    // rendu sous la porte, cachés compris : un petit morceau caché 60 cm devant la porte, d'où une
    // grille posée là, trop étroite et trop basse. La mesure devient l'enveloppe des rendus visibles
    // de la porte (actifs, activés, pas seulement ombre) ; sans aucun, celle du mod est gardée. Chez
    // chaque joueur.
    internal static class CctvGateDoorBoundsFix
    {
        private static bool _told;

        internal static bool Apply(Harmony h)
        {
            Type spawner = TypeIndex.Find("Y4NGZCompany.Facility.Lockdown.LockdownGateSpawner");
            MethodInfo measure = spawner == null ? null : AccessTools.Method(spawner, "MeasureDoorway");
            if (measure == null)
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
                Bounds seen = default(Bounds);
                bool any = false;
                // false: renderers on inactive objects are left out.
                foreach (Renderer r in __0.GetComponentsInChildren<Renderer>(false))
                {
                    if (!r.enabled || r.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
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
