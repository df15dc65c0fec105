using System;
using HarmonyLib;

namespace PeldaRex
{
    // Remnants, SpawnRemnantItemsBehaviour.SpawnRemnantItems : suppose au moins un point de passage des monstres à
    // l'intérieur ; sans aucun (insideAINodes vide), l'étape de Remnants est sautée ce jour-là, au lieu d'une
    // « IndexOutOfRangeException » qui empêchait l'atterrissage.
    internal static class RemnantsNoAINodesGuard
    {
        internal static bool Apply(Harmony h)
        {
            Type t = TypeIndex.Find("Remnants.Behaviours.SpawnRemnantItemsBehaviour");
            System.Reflection.MethodInfo m = t != null ? AccessTools.Method(t, "SpawnRemnantItems") : null;
            if (m == null)
            {
                return false;
            }

            h.Patch(m, prefix: new HarmonyMethod(typeof(RemnantsNoAINodesGuard), nameof(Prefix)));
            return true;
        }

        /// <summary>
        /// Harmony binds roundManager to the original's parameter of the same name.
        /// </summary>
        private static bool Prefix(RoundManager roundManager)
        {
            try
            {
                // && binds tighter than ||: a null roundManager or a non-empty node array runs the
                // original. A null or empty array skips it.
                if (roundManager == null || roundManager.insideAINodes != null && roundManager.insideAINodes.Length > 0)
                {
                    return true;
                }

                Plugin.Log.LogWarning("Remnants : l'intérieur n'a aucun point de passage des monstres (génération ratée ?) : objets de Remnants pas posés ce jour-là, pour que l'atterrissage se termine (avant : « IndexOutOfRangeException » et vaisseau jamais posé).");
                return false;
            }
            catch (Exception)
            {
                // On an exception the original runs unchanged.
                return true;
            }
        }
    }
}
