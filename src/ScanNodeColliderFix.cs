using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex;

/// <summary>
/// Une étiquette de scan d'objet sans <see cref="BoxCollider"/> n'est pas trouvée par le scanner.
///
/// Au premier <c>StartOfRound.Start</c>, chaque <see cref="ScanNodeProperties"/> des prefabs d'objets
/// qui n'a pas de <see cref="BoxCollider"/> passe sur la couche « ScanNode » et reçoit un
/// BoxCollider déclencheur de taille 1. Un objet d'une autre couche qui porte plus de deux
/// composants sert aussi à autre chose : il est laissé tel quel.
/// </summary>
internal static class ScanNodeColliderFix
{
    private static bool _fait;

    internal static bool Apply(Harmony h)
    {
        var cible = AccessTools.Method(typeof(StartOfRound), "Start");
        if (cible == null)
            return false;
        h.Patch(cible, postfix: new HarmonyMethod(typeof(ScanNodeColliderFix), nameof(Postfix)));
        return true;
    }

    private static void Postfix(StartOfRound __instance)
    {
        if (_fait)
            return;
        try
        {
            if (__instance == null || __instance.allItemsList == null)
                return;
            // The flag is set only after the null checks, so a Start without an item list lets a
            // later Start try again. Because it is set before the loop, a failure part-way is not
            // retried.
            _fait = true;
            var sansCollider = new List<string>();
            foreach (var item in __instance.allItemsList.itemsList)
            {
                if (item == null || item.spawnPrefab == null)
                    continue;
                foreach (var node in item.spawnPrefab.GetComponentsInChildren<ScanNodeProperties>(true))
                {
                    // Nodes that already have a BoxCollider are left alone.
                    if (node == null || node.GetComponent<BoxCollider>() != null)
                        continue;
                    int couche = LayerMask.NameToLayer("ScanNode");
                    // If the project has no "ScanNode" layer, every node is skipped without a log
                    // line.
                    if (couche < 0)
                        continue;
                    if (node.gameObject.layer != couche)
                    {
                        // Plus de deux composants : l'objet sert à autre chose, sa couche n'est pas changée.
                        if (node.GetComponents<Component>().Length > 2)
                        {
                            sansCollider.Add(item.itemName + " (laissé : objet partagé)");
                            continue;
                        }
                        node.gameObject.layer = couche;
                    }
                    // The collider is a trigger, so it takes no part in physical collisions. Its
                    // size is 1 in the node's local units.
                    var box = node.gameObject.AddComponent<BoxCollider>();
                    box.isTrigger = true;
                    box.size = Vector3.one;
                    sansCollider.Add(item.itemName);
                }
            }
            // An item is listed once for each node it had without a collider.
            if (sansCollider.Count > 0)
                Plugin.Log.LogInfo($"Étiquettes de scan sans boîte de collision : boîte ajoutée sur {sansCollider.Count} objet(s) ({string.Join(", ", sansCollider.ToArray())}).");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"Étiquettes de scan : {e.Message}");
        }
    }
}
