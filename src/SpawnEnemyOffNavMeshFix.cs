using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace PeldaRex;

// RoundManager.SpawnEnemyGameObject, sauvetage du point d'apparition d'un monstre.
//
// Un point d'apparition qui n'est pas sur le sol de navigation du monstre donne « Failed to
// create agent because it is not close enough to the NavMesh » et un monstre immobile. Ici, sur
// le serveur : si le point n'est pas à moins d'un mètre du sol de navigation de ce monstre (type
// d'agent de son prefab, masque de taille du jeu), on le pose au plus proche point de ce sol, à
// dix mètres au plus.
internal static class SpawnEnemyOffNavMeshFix
{
    /// <summary>
    /// Shared by moves, misses and exceptions, so ten lines in all are logged; the counter keeps
    /// rising past ten.
    /// </summary>
    static int _told;

    internal static bool Apply(Harmony h)
    {
        var cible = AccessTools.Method(typeof(RoundManager), "SpawnEnemyGameObject");
        if (cible == null)
        {
            return false;
        }

        h.Patch(cible, prefix: new HarmonyMethod(typeof(SpawnEnemyOffNavMeshFix), nameof(Prefix)));
        return true;
    }

    static void Prefix(RoundManager __instance, ref Vector3 spawnPosition, int enemyNumber, EnemyType enemyType)
    {
        try
        {
            // Seul le serveur fait apparaître les monstres.
            if (__instance == null || !__instance.IsServer)
            {
                return;
            }
            var type = enemyType;
            // enemyNumber is used only when no type is passed and only if it is a valid index into
            // the level's list; otherwise the spawn is left as it is.
            if (type == null && enemyNumber >= 0 && __instance.currentLevel != null && enemyNumber < __instance.currentLevel.Enemies.Count)
            {
                // Sans type passé, on le prend dans la liste des monstres du niveau, à l'index
                // donné.
                type = __instance.currentLevel.Enemies[enemyNumber].enemyType;
            }
            if (type == null || type.enemyPrefab == null)
            {
                return;
            }
            // Inactive children are searched too, so a prefab whose agent object is disabled still
            // gives its agent type.
            var agent = type.enemyPrefab.GetComponentInChildren<NavMeshAgent>(true);
            if (agent == null)
            {
                return;
            }
            // The area mask comes from the game's size limit for this enemy, so a point on a
            // surface the enemy may not use counts as off its mesh.
            var filtre = new NavMeshQueryFilter() { agentTypeID = agent.agentTypeID, areaMask = __instance.GetLayermaskForEnemySizeLimit(type, false, -1) };
            // Within 1 m the agent can be created, so the point is kept as given, not snapped.
            if (NavMesh.SamplePosition(spawnPosition, out var pres, 1f, filtre))
            {
                return;
            }
            // Second search up to 10 m: a point 4 m above the floor moves down 4 m, while a point
            // 12 m from any floor is kept.
            if (!NavMesh.SamplePosition(spawnPosition, out var pres2, 10f, filtre))
            {
                if (_told++ < 10)
                {
                    Plugin.Log.LogInfo("Apparition de « " + type.enemyName + " » à " + spawnPosition.ToString("F1") + " : aucun sol de navigation à 10 m, position gardée (B-341).");
                }
                return;
            }
            var demande = spawnPosition;
            spawnPosition = pres2.position;
            if (_told++ < 10)
            {
                Plugin.Log.LogInfo("Apparition de « " + type.enemyName + " » : point " + demande.ToString("F1") + " hors du sol de navigation de ce monstre, reposé sur le sol le plus proche " + spawnPosition.ToString("F1") +
                    " (" + Vector3.Distance(demande, spawnPosition).ToString("0.0") + " m ; avant : « Failed to create agent », monstre immobile, B-341).");
            }
        }
        catch (System.Exception e)
        {
            // Errors are only logged, so the original spawn always runs.
            if (_told++ < 10)
            {
                Plugin.Log.LogWarning("SpawnEnemyOffNavMeshFix : " + e.Message);
            }
        }
    }
}
