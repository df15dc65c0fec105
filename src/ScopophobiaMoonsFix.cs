using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace PeldaRex
{
    // Scopophobia ne prépare les données d'apparition du Shy Guy que pour les lunes où des monstres
    // apparaissent. Sur une lune sans monstres (Gordion, Galetry), sa préparation par lune cherchait
    // quand même ces données et écrivait « EnemyData is null ». Elle est sautée sur ces lunes ; rien
    // ne pouvait y apparaître de toute façon.
    internal static class ScopophobiaMoonsFix
    {
        // One line per moon and session.
        private static readonly HashSet<string> Logged = new HashSet<string>();

        internal static bool Apply(Harmony h)
        {
            Type patch = TypeIndex.Find("Scopophobia.Patches.RoundManagerPatch");
            MethodInfo setup = patch != null ? AccessTools.Method(patch, "SetupShyGuyForLevel") : null;
            if (setup == null)
            {
                return false;
            }
            h.Patch(setup, prefix: new HarmonyMethod(typeof(ScopophobiaMoonsFix), nameof(SkipMoonWithoutEnemies)));
            return true;
        }

        // The level being set up is the setup's argument.
        private static bool SkipMoonWithoutEnemies(SelectableLevel __0)
        {
            SelectableLevel level = __0;
            try
            {
                // Without a level nothing is known, and Scopophobia runs as before.
                if (level == null || HasEnemies(level)) return true;
                if (Logged.Add(level.PlanetName ?? ""))
                {
                    Plugin.Log.LogInfo("Scopophobia : lune « " + level.PlanetName + " » sans monstres, réglages du Shy Guy non cherchés (avant : « EnemyData is null »).");
                }
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Scopophobia (lunes sans monstres) : " + e.Message);
                return true;
            }
        }

        // A moon that spawns no enemies, or whose three enemy lists are all empty.
        private static bool HasEnemies(SelectableLevel level)
        {
            if (!level.spawnEnemiesAndScrap) return false;
            return Count(level.Enemies) + Count(level.OutsideEnemies) + Count(level.DaytimeEnemies) > 0;
        }

        private static int Count(List<SpawnableEnemyWithRarity> list)
        {
            return list != null ? list.Count : 0;
        }
    }
}
