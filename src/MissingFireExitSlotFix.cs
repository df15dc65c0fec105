using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex;

/// <summary>
/// Un plan qui demande un emplacement de sortie de secours (<c>GlobalPropSettings.ID == 1231</c>) sans qu'aucune pièce posée n'en porte reste sans sortie de secours.
///
/// Avant <c>DungeonGenerator.ProcessGlobalProps</c> (et avant FairerFireExits), si aucun <see cref="DunGen.GlobalProp"/> de ce groupe n'est dans le donjon, on en pose un : le premier emplacement de sortie de secours trouvé parmi les pièces du plan est copié sur l'ouverture libre de même socket la plus profonde ; les murs actifs de cette ouverture sont masqués et la copie est ajoutée à sa liste.
/// </summary>
internal static class MissingFireExitSlotFix
{
    private const int FireExitId = 1231;

    private static int _poses;

    internal static bool Apply(Harmony h)
    {
        var methode = AccessTools.Method(typeof(DunGen.DungeonGenerator), "ProcessGlobalProps");
        if (methode == null)
            return false;
        // Avant FairerFireExits et les patchs de priorité par défaut (400).
        h.Patch(methode, prefix: new HarmonyMethod(typeof(MissingFireExitSlotFix), nameof(Prefix)) { priority = Priority.First, before = new[] { "OreoM.FairerFireExits" } });
        return true;
    }

    private static void Prefix(DunGen.DungeonGenerator __instance)
    {
        try
        {
            var flow = __instance.DungeonFlow;
            if (flow == null || __instance.CurrentDungeon == null)
                return;
            // The target is the largest Count.Min among the settings for group 1231. If it is 0,
            // the flow never requires a fire exit and nothing is done.
            int promesses = 0;
            foreach (var reglage in flow.GlobalProps)
                if (reglage.ID == FireExitId)
                    promesses = Math.Max(promesses, reglage.Count.Min);
            if (promesses < 1)
                return;
            var tuiles = __instance.CurrentDungeon.AllTiles;
            // Un emplacement déjà posé : rien à faire.
            foreach (var tuile in tuiles)
            foreach (var prop in tuile.GetComponentsInChildren<DunGen.GlobalProp>(true))
                if (prop.PropGroupID == FireExitId)
                    return;
            // Le modèle : le premier emplacement de sortie de secours trouvé dans les pièces du plan.
            GameObject modele = null;
            DunGen.Doorway modeleDoorway = null;
            // The first match wins. The order is line archetypes, then their branch caps, then
            // nodes, and within each, the order of the tile weights.
            foreach (var prefab in PiecesDuPlan(flow))
            {
                foreach (var doorway in prefab.GetComponentsInChildren<DunGen.Doorway>(true))
                {
                    foreach (GameObject blocker in doorway.BlockerSceneObjects)
                    {
                        if (blocker == null)
                            continue;
                        var prop = blocker.GetComponentInChildren<DunGen.GlobalProp>(true);
                        if (prop != null && prop.PropGroupID == FireExitId)
                        {
                            modele = blocker;
                            modeleDoorway = doorway;
                            break;
                        }
                    }
                    if (modele != null)
                        break;
                }
                if (modele != null)
                    break;
            }
            if (modele == null)
            {
                Plugin.Log.LogWarning($"Sortie de secours : aucun emplacement dans « {flow.name} » et aucun modèle de porte de secours dans ses pièces : rien posé.");
                return;
            }
            // L'ouverture libre : non reliée, de la socket du modèle, la plus profonde du plan (à égalité, la première trouvée).
            DunGen.Doorway receveur = null;
            float plusProfonde = -1f;
            foreach (var tuile in tuiles)
            {
                float profondeur = tuile.Placement != null ? tuile.Placement.NormalizedPathDepth : 0f;
                foreach (var libre in tuile.UnusedDoorways)
                {
                    // Only unconnected doorways with the same socket as the model's doorway
                    // qualify.
                    if (libre == null || libre.ConnectedDoorway != null || libre.Socket != modeleDoorway.Socket)
                        continue;
                    // A later doorway must be deeper by more than 1e-4 to win, so ties keep the
                    // first one found. Starting at -1 lets a depth of 0 win. A tile without
                    // Placement counts as depth 0.
                    if (profondeur > plusProfonde + 1e-4f)
                    {
                        receveur = libre;
                        plusProfonde = profondeur;
                    }
                }
            }
            if (receveur == null)
            {
                Plugin.Log.LogWarning($"Sortie de secours : aucun emplacement dans « {flow.name} » et aucune ouverture libre du bon type : rien posé.");
                return;
            }
            // La copie garde, par rapport à l'ouverture libre, la pose du modèle par rapport à sa propre ouverture ; les murs actifs de l'ouverture sont masqués.
            var pose = modeleDoorway.transform.worldToLocalMatrix * modele.transform.localToWorldMatrix;
            var resultat = receveur.transform.localToWorldMatrix * pose;
            var copie = UnityEngine.Object.Instantiate(modele, receveur.transform);
            copie.name = modele.name;
            // Position comes from column 3, and rotation from the forward (column 2) and up
            // (column 1) axes. Scale is not taken from the matrix.
            copie.transform.SetPositionAndRotation(resultat.GetColumn(3), Quaternion.LookRotation(resultat.GetColumn(2), resultat.GetColumn(1)));
            // The model may be inactive inside its prefab, so the copy is forced active.
            copie.SetActive(true);
            int caches = 0;
            foreach (var blocker in receveur.BlockerSceneObjects)
                if (blocker != null && blocker.activeSelf)
                {
                    blocker.SetActive(false);
                    caches++;
                }
            // The copy joins the same blocker list as the walls that were just hidden.
            receveur.BlockerSceneObjects.Add(copie);
            _poses++;
            Plugin.Log.LogInfo($"Sortie de secours : « {flow.name} » n'avait plus aucun emplacement (toutes les ouvertures de porte de secours reliées) : emplacement « {modele.name} » reposé sur l'ouverture libre « {receveur.name} » de la pièce « {receveur.GetComponentInParent<DunGen.Tile>().name} » (profondeur {plusProfonde:0.00}, {caches} mur(s) retiré(s)).");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Sortie de secours manquante : {ex.GetType().Name} : {ex.Message}");
        }
    }

    /// <summary>
    /// Toutes les pièces que le plan peut poser, chacune une fois : celles des archétypes de chaque ligne (avec leurs <c>BranchCapTileSets</c>) et celles des nœuds.
    /// </summary>
    private static IEnumerable<GameObject> PiecesDuPlan(DunGen.Graph.DungeonFlow flow)
    {
        // Prefabs shared by several tile sets are yielded once.
        var vus = new HashSet<GameObject>();
        var ensembles = new List<DunGen.TileSet>();
        foreach (var ligne in flow.Lines)
            foreach (var archetype in ligne.DungeonArchetypes)
                if (archetype != null)
                {
                    ensembles.AddRange(archetype.TileSets);
                    ensembles.AddRange(archetype.BranchCapTileSets);
                }
        foreach (var noeud in flow.Nodes)
            ensembles.AddRange(noeud.TileSets);
        foreach (var ensemble in ensembles)
        {
            if (ensemble == null || ensemble.TileWeights == null)
                continue;
            foreach (var poids in ensemble.TileWeights.Weights)
                if (poids != null && poids.Value != null && vus.Add(poids.Value))
                    yield return poids.Value;
        }
    }
}
