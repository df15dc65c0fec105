using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace PeldaRex;

// LegendWeathers - MoonTearItem.EnableFallingEffects(false) quand la lune est déjà partie.
//
// Une larme de lune qui arrive au sol après le départ de la lune (mapPropsContainer détruit)
// plante dans EnableFallingEffects (NullReferenceException). Ici : dans ce seul cas, on arrête
// nous-mêmes ses particules et son son de chute, sans effet d'impact, et l'appel d'origine est
// sauté. Tant que mapPropsContainer existe, rien ne change.
internal static class MoonTearWithoutMoonFix
{
    static bool _dit;
    /// <summary>
    /// Looked up by name once. A field that is not found is null, and that effect is then left
    /// running.
    /// </summary>
    static FieldInfo _particules;
    static FieldInfo _son;

    internal static bool Apply(Harmony h)
    {
        var tLarme = TypeIndex.Find("LegendWeathers.BehaviourScripts.MoonTearItem");
        if (tLarme == null)
        {
            return false;
        }
        var cible = AccessTools.Method(tLarme, "EnableFallingEffects", new System.Type[] { typeof(bool) });
        if (cible == null)
        {
            return false;
        }
        _particules = AccessTools.Field(tLarme, "fallingParticles");
        _son = AccessTools.Field(tLarme, "fallingAudio");

        h.Patch(cible, prefix: new HarmonyMethod(typeof(MoonTearWithoutMoonFix), nameof(Prefix)));
        return true;
    }

    static bool Prefix(object __instance, bool enable)
    {
        // Turning the effects on is never intercepted.
        if (enable)
        {
            return true;
        }
        var rm = RoundManager.Instance;
        // A missing RoundManager is treated like a departed moon.
        if (rm != null && rm.mapPropsContainer != null)
        {
            return true;
        }
        try
        {
            var particules = _particules != null ? _particules.GetValue(__instance) as ParticleSystem[] : null;
            if (particules != null)
            {
                foreach (var p in particules)
                {
                    if (p != null)
                    {
                        // StopEmittingAndClear on the system and its children also removes
                        // particles already in flight, so no trail is left.
                        p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                }
            }
            var son = _son != null ? _son.GetValue(__instance) as AudioSource : null;
            if (son != null)
            {
                son.Stop();
            }
        }
        catch (System.Exception e)
        {
            // The warning can only appear on the first call, because _dit is set just after it.
            if (!_dit)
            {
                Plugin.Log.LogWarning("Larme de lune sans lune : arrêt des effets de chute : " + e.Message + " (B-348).");
            }
        }
        if (!_dit)
        {
            _dit = true;
            Plugin.Log.LogInfo("Larme de lune (LegendWeathers) arrivée au sol après le départ de la lune : chute arrêtée sans effet d'impact (avant : NullReferenceException dans EnableFallingEffects, B-348).");
        }
        // The original is skipped even when stopping the effects failed.
        return false;
    }
}
