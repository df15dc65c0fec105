/*
 * Swaps Diversity's save prefix on GameNetworkManager.SaveGame for one that checks isHostingGame
 * on the instance, calls DiversityManager.SaveGameData by reflection and turns any failure into a
 * warning. Apply makes the swap only when all three methods resolve and Diversity's prefix is
 * found attached to SaveGame.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    // DiversityRemastered's GameNetworkManagerPatch.SaveGame prefix is replaced by one that calls
    // DiversityManager.SaveGameData only when the game's own isHostingGame flag is set, and that
    // never stops the game's save if Diversity's save fails.
    internal static class DiversityQuitSaveFix
    {
        /// <summary>
        /// Static SaveGameData method, resolved in Apply and invoked by Prefix.
        /// </summary>
        private static MethodInfo _saveData;

        internal static bool Apply(Harmony h)
        {
            MethodInfo game = AccessTools.Method(typeof(GameNetworkManager), "SaveGame");
            Type patch = TypeIndex.Find("DiversityRemastered.Patches.GameNetworkManagerPatch");
            MethodInfo theirs = patch != null ? AccessTools.Method(patch, "SaveGame") : null;
            Type diversity = TypeIndex.Find("DiversityRemastered.DiversityManager");
            _saveData = diversity != null ? AccessTools.Method(diversity, "SaveGameData") : null;
            if (game == null || theirs == null || _saveData == null) return false;
            // only if their prefix is really still there
            Patches info = Harmony.GetPatchInfo(game);
            bool found = false;
            // Compares every prefix registered on SaveGame, by any Harmony instance, with
            // Diversity's method.
            if (info != null) foreach (Patch p in info.Prefixes) if (p.PatchMethod == theirs) found = true;
            if (!found) { Plugin.Log.LogInfo("Diversity : son patch de sauvegarde n'est pas posé (version différente ?) : rien changé."); return false; }
            // Removes only that prefix, leaving other patches on SaveGame in place.
            h.Unpatch(game, theirs);
            h.Patch(game, prefix: new HarmonyMethod(typeof(DiversityQuitSaveFix), nameof(Prefix)));
            return true;
        }

        /// <summary>
        /// Returns void, so the game's SaveGame always runs after it.
        /// </summary>
        private static void Prefix(GameNetworkManager __instance)
        {
            try
            {
                if (__instance == null || !__instance.isHostingGame) return;
                // This is a static call, so there is no target. Exceptions come back wrapped,
                // which is why the warning reads InnerException.
                _saveData.Invoke(null, null);
                if (NetworkManager.Singleton == null)
                {
                    Plugin.Log.LogInfo("Fermeture : données de Diversity sauvegardées sans NetworkManager (hôte reconnu comme le fait le jeu) ; la sauvegarde du jeu continue (avant : erreur et sauvegarde sautée).");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Diversity : sauvegarde de ses données impossible (" + (ex.InnerException ?? ex).Message + ") ; la sauvegarde du jeu continue.");
            }
        }
    }
}
