/*
 * While the ship-phase flag is set, a prefix on NetworkObject.Spawn(bool) logs each object that
 * carries an EnemyAI, once per object name, with its component types and the nearest outside
 * callers. A postfix on SetShipReadyToLand then lists the enemies still alive and spawned. Both
 * patches only read and log, and they swallow their own exceptions. Only a missing Spawn(bool)
 * makes Apply fail; the ship-ready patch is optional.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// Diagnostic des créatures présentes pendant l'orbite :
    /// - trace toute CRÉATION (NetworkObject.Spawn) d'une créature faite pendant la phase orbite,
    ///   avec ses composants et l'appelant.
    /// - quand le vaisseau est prêt à se poser, liste les créatures encore spawnées.
    /// Ne change rien au jeu.
    /// </summary>
    internal static class OrbitSpawnDetector
    {
        /// <summary>
        /// Dedup keys "spawn:" plus object name; the Count &gt; 30 check stops logging after 31
        /// distinct names.
        /// </summary>
        static readonly HashSet<string> Seen = new HashSet<string>();

        internal static bool Apply(Harmony h)
        {
            MethodInfo spawn = AccessTools.Method(typeof(NetworkObject), "Spawn", new Type[] { typeof(bool) });
            MethodInfo shipReady = AccessTools.Method(typeof(StartOfRound), "SetShipReadyToLand");
            if (spawn == null) return false;
            h.Patch(spawn, prefix: new HarmonyMethod(typeof(OrbitSpawnDetector), "SpawnPrefix"));
            if (shipReady != null)
                h.Patch(shipReady, postfix: new HarmonyMethod(typeof(OrbitSpawnDetector), "InOrbitPostfix"));
            return true;
        }

        /// <summary>
        /// Transform and NetworkObject are skipped because every network object has them; null
        /// entries are ignored.
        /// </summary>
        static string Components(GameObject go)
        {
            List<string> names = new List<string>();
            foreach (Component c in go.GetComponents<Component>())
                if (c != null && !(c is Transform) && !(c is NetworkObject)) names.Add(c.GetType().Name);
            return String.Join(", ", names.ToArray());
        }

        static void SpawnPrefix(NetworkObject __instance)
        {
            try
            {
                StartOfRound sor = StartOfRound.Instance;
                if (sor == null || !sor.inShipPhase || __instance == null) return;
                // Passing true also searches inactive children, so an enemy script on a disabled
                // child still counts.
                if (__instance.GetComponentInChildren<EnemyAI>(true) == null) return; // seulement des créatures
                string key = "spawn:" + __instance.gameObject.name;
                if (Seen.Count > 30 || !Seen.Add(key)) return; // une fois par nom d'objet
                // Pile.Caller(1, 4) drops this prefix's frame and keeps up to four frames from
                // types outside this mod, Unity and Harmony.
                Plugin.Log.LogWarning("Orbite : une créature apparaît en orbite : « " + __instance.gameObject.name
                    + " » (composants : " + Components(__instance.gameObject) + "). Appelant : " + Pile.Caller(1, 4) + ". À corriger à la source.");
            }
            catch (Exception) { }
        }

        static void InOrbitPostfix()
        {
            try
            {
                List<string> left = new List<string>();
                // Dead enemies and enemies whose NetworkObject is not spawned are left out.
                foreach (EnemyAI e in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
                    if (e != null && !e.isEnemyDead && e.NetworkObject != null && e.NetworkObject.IsSpawned)
                        left.Add(e.gameObject.name);
                if (left.Count == 0) Plugin.Log.LogInfo("Orbite : aucune créature à bord.");
                else Plugin.Log.LogWarning("Orbite : " + left.Count + " créature(s) encore présente(s) en orbite : " + String.Join(", ", left.ToArray()) + ".");
            }
            catch (Exception) { }
        }
    }
}
