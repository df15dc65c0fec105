using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Netcode;
using HarmonyLib;

namespace PeldaRex
{
    // Côté serveur, on note chaque client qui se connecte (hors hôte). S'il se déconnecte avant
    // d'avoir été accepté par le jeu (absent de StartOfRound.ClientPlayerList), le jeu ne le
    // décompte pas de connectedPlayers : on le fait ici, sans descendre sous un joueur.
    internal static class StaleConnectedPlayersFix
    {
        internal static bool Apply(Harmony h)
        {
            MethodInfo connected = AccessTools.Method(typeof(GameNetworkManager), "Singleton_OnClientConnectedCallback");
            MethodInfo disconnect = AccessTools.Method(typeof(GameNetworkManager), "Singleton_OnClientDisconnectCallback");
            if (connected == null || disconnect == null)
            {
                return false;
            }
            h.Patch(connected, postfix: new HarmonyMethod(typeof(StaleConnectedPlayersFix), nameof(ConnectedPostfix)));
            h.Patch(disconnect, prefix: new HarmonyMethod(typeof(StaleConnectedPlayersFix), nameof(DisconnectPrefix)));
            return true;
        }

        /// <summary>
        /// Holds client ids the server saw connect and has not yet matched with a disconnect. It is
        /// static, so it outlives a single session.
        /// </summary>
        private static readonly HashSet<ulong> _counted = new HashSet<ulong>();

        private static void ConnectedPostfix(ulong clientId)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                // The host's own id is never tracked.
                if (nm == null || !nm.IsServer || clientId == nm.LocalClientId)
                {
                    return;
                }
                // set : rejouer l'événement d'un même joueur ne compte sa connexion qu'une fois.
                _counted.Add(clientId);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// This runs as a prefix, so the game's own disconnect handler sees the corrected count.
        /// </summary>
        private static void DisconnectPrefix(GameNetworkManager __instance, ulong clientId)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer)
                {
                    // Off the server, the set is emptied so ids from an earlier hosted session
                    // cannot trigger a decrement later.
                    _counted.Clear();
                    return;
                }
                // Remove both checks and consumes the id, so a second disconnect for the same id
                // changes nothing.
                if (!_counted.Remove(clientId))
                {
                    return; // n'a pas été compté connecté : le décompte du jeu reste le sien
                }
                // If StartOfRound.Instance is missing, no correction is made.
                if (StartOfRound.Instance == null || StartOfRound.Instance.ClientPlayerList.ContainsKey(clientId))
                {
                    return; // a bien été accepté ensuite par le jeu : il se retire lui-même
                }
                // Example: 2 becomes 1, but 1 stays 1. The warning is logged either way.
                if (__instance.connectedPlayers > 1)
                {
                    // Jamais sous le joueur restant.
                    __instance.connectedPlayers--;
                }
                Plugin.Log.LogWarning("Arrivées : joueur n° " + clientId + " parti avant d'être accepté ; le jeu ne le décomptait pas : joueurs comptés ramenés à " + __instance.connectedPlayers + " (avant : la lune suivante attendait ce joueur pour toujours, « Waiting for all players to load »).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Arrivées (décompte d'un joueur parti avant d'être accepté) : " + e.GetType().Name + " : " + e.Message);
            }
        }
    }
}
