/*
 * Stops the host from starting a round while any connected client has no controlled player yet.
 * The StartGame prefix acts only on the server during the ship phase. It scans the connected
 * client ids, and the first id without a valid slot pointing to a player-controlled script is
 * treated as still joining. In that case it cancels the lever on clients, shows a tip and returns
 * false, so StartGame does not run. Any exception leaves the game's own behaviour in place.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    internal static class JoiningLeverGuard
    {
        internal static bool Apply(Harmony h)
        {
            MethodInfo start = AccessTools.Method(typeof(StartOfRound), "StartGame", Type.EmptyTypes);
            // ClientPlayerList is checked here because Prefix reads it directly, and without it
            // the patch is not installed.
            if (start == null || AccessTools.Field(typeof(StartOfRound), "ClientPlayerList") == null) return false;
            h.Patch(start, prefix: new HarmonyMethod(typeof(JoiningLeverGuard), "Prefix"));
            return true;
        }

        private static bool Prefix(StartOfRound __instance)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer || __instance == null || !__instance.inShipPhase || __instance.ClientPlayerList == null) return true;
                ulong idClient = 0;
                bool found = false;
                foreach (ulong cid in nm.ConnectedClientsIds)
                {
                    int slot;
                    // A client counts as arrived only if its id maps to an in-range slot whose
                    // script is non-null and player-controlled; with a four-entry
                    // allPlayerScripts, slot 4 fails the range check and the client counts as
                    // joining.
                    if (__instance.ClientPlayerList.TryGetValue(cid, out slot) && slot >= 0 && slot < __instance.allPlayerScripts.Length && __instance.allPlayerScripts[slot] != null && __instance.allPlayerScripts[slot].isPlayerControlled) continue;
                    idClient = cid;
                    found = true;
                    break;
                }
                if (!found) return true;
                Plugin.Log.LogWarning("Levier : un joueur est en train de rejoindre (client n° " + idClient + ", pas encore dans le vaisseau) : descente annulée, comme le fait le jeu quand la lune n'est pas prête. Retirer le levier quand il est arrivé.");
                StartMatchLever lever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
                if (lever != null) lever.CancelStartGameClientRpc();
                if (HUDManager.Instance != null) HUDManager.Instance.DisplayTip("Un joueur arrive", "Attendez qu'il soit dans le vaisseau avant de tirer le levier.");
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Levier : vérification des joueurs en train de rejoindre impossible (" + ex.Message + ") ; descente laissée au jeu.");
                return true;
            }
        }
    }
}
