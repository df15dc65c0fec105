using System;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;

namespace PeldaRex
{
    // Some enemies of "Welcome to Ooblterra" have no state machine (WTOEnemy.InitialState returns
    // null) and would log an error on every frame. If one starts anyway, the server despawns it and
    // every client stops it here, with a local log line.
    internal static class OoblterraUnfinishedEnemyFix
    {
        private static MethodInfo _initialState;

        internal static bool Apply(Harmony h)
        {
            Type t = TypeIndex.Find("Welcome_To_Ooblterra.Enemies.WTOEnemy");
            MethodInfo start = t != null ? AccessTools.Method(t, "Start") : null;
            _initialState = t != null ? AccessTools.PropertyGetter(t, "InitialState") : null;
            if (start == null || _initialState == null) return false;
            h.Patch(start, new HarmonyMethod(typeof(OoblterraUnfinishedEnemyFix), "Prefix"), null);
            return true;
        }

        // WTOEnemy.Start: enemies with an initial state run as before; the others are marked dead and
        // disabled instead of starting.
        private static bool Prefix(EnemyAI __instance)
        {
            try
            {
                // A null InitialState marks an unfinished enemy. If the check throws, the catch
                // lets Start run as usual.
                if (__instance == null || _initialState.Invoke(__instance, null) != null) return true;
                string who = __instance.enemyType != null ? __instance.enemyType.enemyName : __instance.GetType().Name;
                string planet = (StartOfRound.Instance != null && StartOfRound.Instance.currentLevel != null) ? StartOfRound.Instance.currentLevel.PlanetName : "?";
                __instance.isEnemyDead = true;
                __instance.enabled = false;
                bool server = NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
                Unity.Netcode.NetworkObject obj = __instance.GetComponent<Unity.Netcode.NetworkObject>();
                // Only the server despawns, and only a spawned object; clients just keep the enemy
                // stopped until then.
                if (server && obj != null && obj.IsSpawned) obj.Despawn(true);
                // StackTrace(2) skips this prefix and the patched Start, naming the caller; if
                // there is no such frame, the name prints empty.
                Plugin.Log.LogWarning("Ooblterra : « " + who + " » est un monstre inachevé de l'auteur (aucun comportement, poids 0 partout) ; apparu sur « " + planet + " » → " + (server ? "retiré proprement (hôte)" : "mis à l'arrêt en attendant l'hôte (joueur)") + " (avant : erreur à chaque image). Origine : " + new System.Diagnostics.StackTrace(2).GetFrame(0)?.GetMethod()?.Name + ".");
                // false skips the original Start.
                return false;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Ooblterra : vérification du monstre impossible (" + ex.Message + ")."); return true; }
        }
    }
}
