using HarmonyLib;
using UnityEngine;

namespace PeldaRex;

// BaboonBirdAI.EnemyEnterRestModeClientRpc - le repos d'un Baboon Hawk demandé
// avant la fin de son démarrage.
//
// L'appel touche creatureAnimator, encore nul avant Start : NullReferenceException et repos
// perdu chez le joueur. Ici : si l'animateur manque, on le cherche dans les enfants de l'objet,
// comme au démarrage, puis l'appel reprend.
internal static class BaboonRestBeforeStartFix
{
    /// <summary>
    /// One counter for both logs: info lines while it is below 3, warnings while it is below 6.
    /// </summary>
    static int _told;

    internal static bool Apply(Harmony h)
    {
        var cible = AccessTools.Method(typeof(BaboonBirdAI), "EnemyEnterRestModeClientRpc");
        if (cible == null)
        {
            return false;
        }

        h.Patch(cible, prefix: new HarmonyMethod(typeof(BaboonRestBeforeStartFix), nameof(Prefix)));
        return true;
    }

    static void Prefix(BaboonBirdAI __instance)
    {
        try
        {
            // Only a missing animator is filled; an existing one is never replaced.
            if (__instance == null || __instance.creatureAnimator != null)
            {
                return;
            }
            // If no Animator is found the field stays null and the original call still runs.
            __instance.creatureAnimator = __instance.gameObject.GetComponentInChildren<Animator>();
            if (_told++ < 3)
            {
                Plugin.Log.LogInfo("Baboon Hawk « " + __instance.gameObject.name + " » mis au repos avant son démarrage : animateur cherché comme au démarrage (" +
                    (__instance.creatureAnimator != null ? "trouvé" : "absent") + ") ; avant : NullReferenceException et repos perdu chez le joueur (B-241).");
            }
        }
        catch (System.Exception e)
        {
            if (_told++ < 6)
            {
                Plugin.Log.LogWarning("BaboonRestBeforeStartFix : " + e.Message);
            }
        }
    }
}
