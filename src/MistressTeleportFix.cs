/*
 * Patches the Mistress enemy type, found by name, so that a failed teleport point gets a wider
 * search around the target player and a search that still fails delays the next try. The
 * TeleportRoutineServer prefix clears a failure flag, the ChooseNewTeleportPoint postfix sets it
 * when its own search finds nothing, and the TeleportRoutineServer postfix reads it to push back
 * the timer. The flag is static and shared by every Mistress instance.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;

namespace PeldaRex;

// CodeRebirth - Mistress : son point de téléportation introuvable et son essai répété à chaque
// image.
//
// Quand ChooseNewTeleportPoint rend Vector3.zero, on cherche un point du sol de navigation
// autour de la cible (24 essais, entre 6 et 30 m, à plus de 5 m d'elle). Si rien n'est trouvé,
// après TeleportRoutineServer le minuteur de téléportation est remis à 2 s s'il était écoulé.
internal static class MistressTeleportFix
{
    static FieldInfo _minuteur;
    static bool _echec;
    static bool _ditTrouve;
    static bool _ditAttente;

    internal static bool Apply(Harmony h)
    {
        var tMistress = TypeIndex.Find("CodeRebirth.src.Content.Enemies.Mistress");
        if (tMistress == null)
        {
            return false;
        }
        var choisit = AccessTools.Method(tMistress, "ChooseNewTeleportPoint");
        var routine = AccessTools.Method(tMistress, "TeleportRoutineServer");
        _minuteur = AccessTools.Field(tMistress, "teleporterTimer");
        // Both types are checked because ApresChoix takes the result as ref Vector3 and
        // ApresRoutine casts the field value to float.
        if (choisit == null || routine == null || _minuteur == null ||
            choisit.ReturnType != typeof(Vector3) || _minuteur.FieldType != typeof(float))
        {
            return false;
        }
        h.Patch(choisit, postfix: new HarmonyMethod(typeof(MistressTeleportFix), nameof(ApresChoix)));
        h.Patch(routine, prefix: new HarmonyMethod(typeof(MistressTeleportFix), nameof(AvantRoutine)),
            postfix: new HarmonyMethod(typeof(MistressTeleportFix), nameof(ApresRoutine)));
        return true;
    }

    static void AvantRoutine()
    {
        // Cleared at the start of each routine run, so a failure flagged by an earlier choice does
        // not reset the timer after this run.
        _echec = false;
    }

    static void ApresChoix(EnemyAI __instance, ref Vector3 __result)
    {
        if (__result != Vector3.zero || __instance == null || __instance.targetPlayer == null)
        {
            return;
        }
        var cible = __instance.targetPlayer.transform.position;
        for (int essai = 0; essai < 24; essai++)
        {
            // Each of the 24 tries takes its own 15 degree sector plus a random offset. Try 3
            // looks between 45 and 60 degrees, so the tries cover the full circle once.
            float angle = (essai * 15f + UnityEngine.Random.Range(0f, 15f)) * Mathf.Deg2Rad;
            float rayon = UnityEngine.Random.Range(6f, 30f);
            // The sample may land up to 15 m from the probe. It is kept only if its squared
            // distance to the target exceeds 25, which means more than 5 m away.
            if (NavMesh.SamplePosition(cible + new Vector3(Mathf.Cos(angle) * rayon, UnityEngine.Random.Range(-4f, 4f), Mathf.Sin(angle) * rayon),
                out var point, 15f, NavMesh.AllAreas) && (point.position - cible).sqrMagnitude > 25f)
            {
                __result = point.position;
                if (!_ditTrouve)
                {
                    _ditTrouve = true;
                    Plugin.Log.LogInfo("Mistress (CodeRebirth) : point de téléportation trouvé par la recherche élargie près de sa cible (avant : « Could not find a good teleport position » à chaque image, B-352).");
                }
                return;
            }
        }
        _echec = true;
    }

    static void ApresRoutine(object __instance)
    {
        if (!_echec)
        {
            return;
        }
        _echec = false;
        try
        {
            // Only an elapsed timer is changed: 0 or below becomes 2, and 0.5 s left stays as it
            // is.
            if ((float)_minuteur.GetValue(__instance) <= 0f)
            {
                _minuteur.SetValue(__instance, 2f);
            }
            if (!_ditAttente)
            {
                _ditAttente = true;
                Plugin.Log.LogInfo("Mistress (CodeRebirth) : aucun point de téléportation près de sa cible, même élargi : nouvel essai dans 2 s (avant : à chaque image, B-352).");
            }
        }
        catch (System.Exception)
        {
        }
    }
}
