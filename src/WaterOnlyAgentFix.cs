/*
 * Turns off the NavMeshAgent components of OgopogoAI enemies at three points: on the prefabs of
 * matching EnemyType assets, on instances already present when Apply runs, and whenever
 * SetClientCalculatingAI is called on one. Apply returns false if the type or either target method
 * is missing. Otherwise it patches RoundManager.Start with FixPrefabs and SetClientCalculatingAI
 * with BeforeCalc, then applies both fixes at once. Off and the error handler share a cap of six
 * log lines.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace PeldaRex
{
    // Ogopogo (Biodiversity) : ce monstre d'eau ne se sert pas de son agent de déplacement ;
    // l'agent est éteint sur le modèle, sur les monstres déjà présents et en jeu.
    internal static class WaterOnlyAgentFix
    {
        private const string OgopogoType = "Biodiversity.Creatures.Ogopogo.OgopogoAI";
        /// <summary>
        /// Resolved in Apply; FixPrefabs and BeforeCalc use it, so both rely on Apply having found
        /// it.
        /// </summary>
        private static Type _ogo;
        private static int _told;

        internal static bool Apply(Harmony h)
        {
            _ogo = TypeIndex.Find(OgopogoType);
            if (_ogo == null) return false;
            var startM = AccessTools.Method(typeof(RoundManager), "Start");
            var calcM  = AccessTools.Method(typeof(EnemyAI), "SetClientCalculatingAI");
            if (startM == null || calcM == null) return false;
            h.Patch(startM, prefix: new HarmonyMethod(typeof(WaterOnlyAgentFix), "FixPrefabs"));
            h.Patch(calcM,  prefix: new HarmonyMethod(typeof(WaterOnlyAgentFix), "BeforeCalc"));
            FixPrefabs();
            // FindObjectsOfType returns only active objects, so inactive instances are left to the
            // later paths.
            foreach (var o in UnityEngine.Object.FindObjectsOfType(_ogo)) Off(((Component)o).gameObject, "Ogopogo déjà présent");
            return true;
        }

        private static void Off(GameObject go, string where)
        {
            if (go == null) return;
            // includeInactive is true, so agents on disabled children are turned off too; agents
            // already off are skipped and not logged.
            foreach (NavMeshAgent a in go.GetComponentsInChildren<NavMeshAgent>(true))
            {
                if (a == null || !a.enabled) continue;
                a.enabled = false;
                if (_told++ < 6)
                    Plugin.Log.LogInfo("Ogopogo (Biodiversity) : agent de déplacement éteint (" + where + ", « " + go.name + " ») : ce monstre d'eau ne s'en sert jamais ; allumé hors du sol, il faisait écrire « Failed to create agent » à chaque mouvement d'ascenseur (essai lot17i : 132 en 4 s).");
            }
        }

        private static void FixPrefabs()
        {
            try
            {
                // FindObjectsOfTypeAll also returns loaded assets, which is how the prefabs are
                // reached, not only scene objects.
                foreach (EnemyType et in Resources.FindObjectsOfTypeAll<EnemyType>())
                    if (et != null && et.enemyPrefab != null && et.enemyPrefab.GetComponent(_ogo) != null)
                        Off(et.enemyPrefab, "modèle");
            }
            catch (Exception e) { if (_told++ < 6) Plugin.Log.LogWarning("WaterOnlyAgentFix : " + e.Message); }
        }

        private static bool BeforeCalc(EnemyAI __instance, bool enable)
        {
            if (__instance == null || !_ogo.IsInstanceOfType(__instance)) return true;
            // Stores enable in isClientCalculatingAI here, because returning false skips the
            // original body for OgopogoAI instances only.
            __instance.isClientCalculatingAI = enable;
            // Off runs only while the main agent is still on.
            if (__instance.agent != null && __instance.agent.enabled) Off(__instance.gameObject, "Ogopogo en jeu");
            return false;
        }
    }
}
