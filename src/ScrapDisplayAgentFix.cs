using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace PeldaRex;

// HUDManager.DisplayNewScrapFound - fenêtre « nouvel objet trouvé ».
//
// La fenêtre fait une copie du prefab du premier objet à montrer, NavMeshAgent compris : la
// copie est loin du sol de navigation et Unity écrit « Failed to create agent because it is not
// close enough to the NavMesh ». Ici, tout client : les agents actifs du prefab sont éteints le
// temps de l'appel, puis rallumés par le finalizer.
internal static class ScrapDisplayAgentFix
{
    static bool _dit;

    internal static bool Apply(Harmony h)
    {
        var cible = AccessTools.Method(typeof(HUDManager), "DisplayNewScrapFound");
        if (cible == null)
        {
            return false;
        }

        h.Patch(cible, prefix: new HarmonyMethod(typeof(ScrapDisplayAgentFix), nameof(Prefix)),
                finalizer: new HarmonyMethod(typeof(ScrapDisplayAgentFix), nameof(Finalizer)));
        return true;
    }

    /// <summary>
    /// Carries to the finalizer only the agents this call switched off; it stays null when there
    /// are none.
    /// </summary>
    static void Prefix(HUDManager __instance, out List<UnityEngine.Behaviour> __state)
    {
        __state = null;
        // On an error partway through, __state still lists the agents switched off so far, and the
        // finalizer turns them back on.
        try
        {
            if (__instance == null || __instance.itemsToBeDisplayed == null || __instance.itemsToBeDisplayed.Count == 0)
            {
                return;
            }
            // Only the first item is handled, since the window copies only that prefab.
            var grab = __instance.itemsToBeDisplayed[0];
            var prefab = grab != null && grab.itemProperties != null ? grab.itemProperties.spawnPrefab : null;
            if (prefab == null)
            {
                return;
            }
            foreach (var agentSource in prefab.GetComponentsInChildren<NavMeshAgent>(true))
            {
                if (agentSource == null || !agentSource.enabled)
                {
                    continue;
                }
                // Switched off on the prefab itself, so the copy made inside the original starts
                // with the agent off.
                agentSource.enabled = false;
                (__state ?? (__state = new List<UnityEngine.Behaviour>())).Add(agentSource);
            }
            if (__state != null && !_dit)
            {
                _dit = true;
                Plugin.Log.LogInfo("Fenêtre « nouvel objet trouvé » : « " + grab.itemProperties.itemName +
                    " » copié sans son agent de déplacement (avant : « Failed to create agent because it is not close enough to the NavMesh » à chaque ramassage, B-350).");
            }
        }
        catch (Exception)
        {
            // Un échec ici ne coûte que l'extinction des agents : la fenêtre s'affiche quand même.
        }
    }

    /// <summary>
    /// Runs even when the original throws. It turns back on only agents this call switched off, so
    /// agents that were already off stay off. It returns the same exception, so that exception
    /// passes on unchanged.
    /// </summary>
    static Exception Finalizer(Exception __exception, List<UnityEngine.Behaviour> __state)
    {
        if (__state != null)
        {
            foreach (var agentSource in __state)
            {
                if (agentSource != null)
                {
                    agentSource.enabled = true;
                }
            }
        }
        return __exception;
    }
}
