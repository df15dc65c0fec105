/*
 * Runs after ButlerEnemyAI.ForgetSeenPlayers and clears the seenPlayers flag of each live,
 * controlled player standing on the other side of the entrance from the butler. If the butler's
 * target is on that other side, it also stops the hoverAroundTargetPlayer search. Apply resolves
 * the method and the bool[] field by reflection and installs the postfix only if both match. The
 * loop treats index i of seenPlayers and index i of StartOfRound.allPlayerScripts as the same
 * player.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace PeldaRex
{
    // ================================================================
    //  Majordome : après ForgetSeenPlayers, les joueurs passés de
    //  l'autre côté de l'entrée sont oubliés comme ceux qui ne sont
    //  plus vivants. Si sa cible est de l'autre côté et que la
    //  recherche autour d'elle (hoverAroundTargetPlayer) est en
    //  cours, cette recherche est arrêtée.
    // ================================================================
    internal static class ButlerForgetOutsideFix
    {
        private static FieldInfo _seen;
        private static int _dits;

        internal static bool Apply(Harmony h)
        {
            MethodInfo m = AccessTools.Method(typeof(ButlerEnemyAI), "ForgetSeenPlayers");
            _seen = AccessTools.Field(typeof(ButlerEnemyAI), "seenPlayers");
            if (m == null || _seen == null || _seen.FieldType != typeof(bool[]))
            {
                return false;
            }
            h.Patch(m, postfix: new HarmonyMethod(typeof(ButlerForgetOutsideFix), "Postfix"));
            return true;
        }

        private static void Postfix(ButlerEnemyAI __instance)
        {
            try
            {
                if (__instance == null || __instance.isEnemyDead || StartOfRound.Instance == null)
                {
                    return;
                }
                var v = _seen.GetValue(__instance) as bool[];
                if (v == null) return;
                var ps = StartOfRound.Instance.allPlayerScripts;
                string noms = "";
                // The loop stops at the shorter of the two arrays, so arrays of different lengths
                // never index out of range.
                for (int i = 0; i < v.Length && i < ps.Length; i++)
                {
                    var p = ps[i];
                    // A player is on the other side when isInsideFactory equals the butler's
                    // isOutside. For example, an outside butler (isOutside true) and a player in
                    // the factory (isInsideFactory true) match, so that player's flag is cleared.
                    if (!v[i] || p == null || !p.isPlayerControlled || p.isPlayerDead
                        || p.isInsideFactory != __instance.isOutside) continue;
                    v[i] = false;
                    noms += " " + p.playerUsername;
                }
                var cible = __instance.targetPlayer;
                bool recherche = false;
                // This uses the same side test as the loop, applied to the current target. The
                // search is stopped only while it is in progress.
                if (cible != null && cible.isInsideFactory == __instance.isOutside
                    && __instance.hoverAroundTargetPlayer != null && __instance.hoverAroundTargetPlayer.inProgress)
                {
                    __instance.StopSearch(__instance.hoverAroundTargetPlayer);
                    recherche = true;
                }
                // A log line is written only when a player was forgotten or a search was stopped,
                // and at most ten times in all. The warning below draws on the same counter.
                if ((noms.Length > 0 || recherche) && _dits++ < 10)
                {
                    Plugin.Log.LogInfo("Butler #" + __instance.thisEnemyIndex
                        + " : joueur(s) passé(s) de l'autre côté de l'entrée oublié(s) :" + (noms.Length > 0 ? noms : " (déjà)")
                        + (recherche ? " ; recherche autour de lui arrêtée" : "")
                        + " (avant : il le cherchait encore 12 s à sa position dehors, « eliminated all possible nodes » chaque seconde).");
                }
            }
            catch (Exception e)
            {
                if (_dits++ < 10) Plugin.Log.LogWarning("ButlerForgetOutsideFix : " + e.Message);
            }
        }
    }
}
