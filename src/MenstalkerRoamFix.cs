using System;
using System.Reflection;
using HarmonyLib;

namespace PeldaRex;

/// <summary>
/// Menstalker : <c>DoAIInterval</c> se sert du champ <c>roamMap</c> (une <see cref="AISearchRoutine"/>), qui peut être nul.
///
/// Le correctif, à l'entrée de <c>DoAIInterval</c>, donne à un <c>roamMap</c> nul le <see cref="EnemyAI.currentSearch"/> du monstre, ou à défaut une nouvelle <see cref="AISearchRoutine"/>.
/// </summary>
internal static class MenstalkerRoamFix
{
    private static FieldInfo _roam;

    internal static bool Apply(Harmony h)
    {
        var type = TypeIndex.Find("Menstalker_ybdkSKB.Menstalker_ybdkSKB");
        var methode = type != null ? AccessTools.Method(type, "DoAIInterval") : null;
        _roam = type != null ? AccessTools.Field(type, "roamMap") : null;
        // The field type must be exactly AISearchRoutine so that SetValue with an AISearchRoutine
        // always matches it.
        if (methode == null || _roam == null || _roam.FieldType != typeof(AISearchRoutine))
            return false;
        h.Patch(methode, prefix: new HarmonyMethod(typeof(MenstalkerRoamFix), nameof(Prefix)));
        return true;
    }

    /// <summary>
    /// The parameter is typed as EnemyAI, and Harmony passes the Menstalker instance into it.
    /// </summary>
    private static void Prefix(EnemyAI __instance)
    {
        try
        {
            if (__instance != null && _roam.GetValue(__instance) == null)
                _roam.SetValue(__instance, __instance.currentSearch ?? new AISearchRoutine());
        }
        catch (Exception)
        {
            // Jamais empêcher le cycle du monstre.
        }
    }
}
