using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using DunGen;
using Dissonance;
using Dissonance.Audio.Capture;
using Dissonance.Audio.Playback;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using System.Reflection;
using System.Reflection.Emit;
using Unity.Netcode;


namespace PeldaRex
{
    // Corrige les cibles de Shy Guy : identifiants de client convertis en indices de joueur,
    // joueurs morts ou partis retirés de la liste, et surveillance d'un Shy Guy bloqué en rage.
    internal static class ShyGuyFix
    {
        static FieldInfo targetsField;
        static MethodInfo addTarget;

        public static bool Apply(Harmony harmony)
        {
            // Apply returns false when the Shy Guy AI type, its target list, AddTargetToList or
            // DoAIInterval is missing. In that case nothing is patched.
            Type ai = TypeIndex.Find("ShyGuy.AI.ShyGuyAI");
            if (ai == null) return false;
            targetsField = AccessTools.Field(ai, "SCP096Targets");
            addTarget = AccessTools.Method(ai, "AddTargetToList", new Type[] { typeof(int), typeof(bool), typeof(string) });
            MethodInfo interval = AccessTools.Method(ai, "DoAIInterval");
            if (targetsField == null || addTarget == null || interval == null) return false;
            harmony.Patch(addTarget, prefix: new HarmonyMethod(typeof(ShyGuyFix), "AddTargetPrefix"));
            harmony.Patch(interval, prefix: new HarmonyMethod(typeof(ShyGuyFix), "IntervalPrefix"));

            // The painting patches are optional. Without the painting type, the two AI patches
            // stay in place and Apply still returns true.
            Type painting = TypeIndex.Find("Scopophobia.ShyGuyPaintingProp");
            if (painting != null)
            {
                // Le tableau transmet un identifiant de client là où Shy Guy attend un indice de
                // joueur : il est converti côté serveur, et le RPC d'apparition n'agit que chez le serveur.
                MethodInfo spawn = AccessTools.Method(painting, "SpawnEnemyClientRpc", new Type[] { typeof(int) });
                MethodInfo server = AccessTools.Method(painting, "SpawnEnemyOnServer", new Type[] { typeof(int) });
                if (spawn != null) harmony.Patch(spawn, prefix: new HarmonyMethod(typeof(ShyGuyFix), "PaintingClientRpcPrefix"));
                if (server != null) harmony.Patch(server, prefix: new HarmonyMethod(typeof(ShyGuyFix), "SpawnOnServerPrefix"));
            }
            return true;
        }

        // Indice dans allPlayerScripts du joueur (vivant ou mort) qui porte cet identifiant de
        // client, ou -1 s'il n'y en a pas.
        private static int IndexFromClientId(ulong clientId)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return -1;
            for (int i = 0; i < round.allPlayerScripts.Length; i++)
            {
                PlayerControllerB player = round.allPlayerScripts[i];
                // A dead player still matches, so a target who died keeps an index. A slot that is
                // neither controlled nor dead is skipped.
                if (player != null && player.actualClientId == clientId && (player.isPlayerControlled || player.isPlayerDead)) return i;
            }
            return -1;
        }

        // Pour les causes « Painting » et « Removal », l'identifiant de client est converti en
        // indice de joueur ; sans joueur correspondant, ou avec un indice hors du tableau des
        // joueurs, l'appel est ignoré.
        private static bool AddTargetPrefix(ref int playerId, string cause)
        {
            if (cause == "Painting" || cause == "Removal")
            {
                int index = IndexFromClientId((ulong)playerId);
                // A Harmony prefix that returns false skips the original, so no target is added.
                if (index < 0) return false;
                playerId = index;
            }
            StartOfRound round = StartOfRound.Instance;
            // The range check covers every cause, so an index past allPlayerScripts is dropped
            // whoever passes it.
            return round != null && round.allPlayerScripts != null && playerId >= 0 && playerId < round.allPlayerScripts.Length;
        }

        // Convertit l'identifiant de client en indice de joueur ; sans joueur correspondant,
        // rien n'apparaît.
        private static bool SpawnOnServerPrefix(ref int targetClientId)
        {
            int index = IndexFromClientId((ulong)targetClientId);
            if (index < 0) return false;
            targetClientId = index;
            return true;
        }

        // Seul le serveur exécute le RPC d'apparition.
        private static bool PaintingClientRpcPrefix(NetworkBehaviour __instance)
        {
            return __instance != null && __instance.IsServer;
        }

        // En rage, les cibles disparues sont retirées de la liste et celles mortes ou qui ne
        // sont plus contrôlées sont repassées à AddTargetToList ; puis l'immobilité est surveillée.
        static void IntervalPrefix(EnemyAI __instance)
        {
            try
            {
                // Seul le propriétaire de l'IA fait ce travail.
                if (__instance == null || !__instance.IsOwner || __instance.isEnemyDead) return;
                // Outside state 2, the watch entry for this enemy is dropped, so a later rage
                // starts a fresh stillness timer.
                if (__instance.currentBehaviourStateIndex != 2) { Watches.Remove(__instance.GetInstanceID()); return; }
                List<PlayerControllerB> targets = targetsField.GetValue(__instance) as List<PlayerControllerB>;
                if (targets == null) return;
                // The loop runs backwards so that RemoveAt does not shift entries that have not
                // been visited yet.
                for (int i = targets.Count - 1; i >= 0; i--)
                {
                    PlayerControllerB target = targets[i];
                    if (target == null) { targets.RemoveAt(i); continue; }
                    if (target.isPlayerDead || !target.isPlayerControlled)
                    {
                        // The cause "Quareria" is neither Painting nor Removal. AddTargetPrefix
                        // therefore treats this id as a player index and only range-checks it.
                        addTarget.Invoke(__instance, new object[] { (int)target.playerClientId, true, "Quareria" });
                    }
                }
                WatchStuck(__instance, targets);
            }
            catch (Exception e)
            {
                // The exception is swallowed here. Because this prefix returns void, DoAIInterval
                // itself still runs.
                Plugin.Log.LogWarning("Shy Guy : " + e.Message);
            }
        }

        private sealed class Watch { public Vector3 Pos; public float Since; public float LastLog; }
        /// <summary>
        /// Keyed by Unity instance id, one entry per enemy. An entry is removed only when its enemy
        /// leaves state 2.
        /// </summary>
        private static readonly Dictionary<int, Watch> Watches = new Dictionary<int, Watch>();

        static void WatchStuck(EnemyAI ai, List<PlayerControllerB> targets)
        {
            int id = ai.GetInstanceID();
            Vector3 pos = ai.transform.position;
            float now = Time.realtimeSinceStartup;
            Watch w;
            if (!Watches.TryGetValue(id, out w)) { Watches[id] = new Watch { Pos = pos, Since = now }; return; }
            // 0.25 is a squared distance, so moving more than 0.5 m restarts the timer.
            if ((pos - w.Pos).sqrMagnitude > 0.25f) { w.Pos = pos; w.Since = now; return; }
            // A report needs 8 s without moving, and then comes at most once every 20 s per enemy.
            if (now - w.Since < 8f || now - w.LastLog < 20f) return;
            bool hasLive = false;
            foreach (PlayerControllerB t in targets)
                if (t != null && !t.isPlayerDead && t.isPlayerControlled) hasLive = true;
            // Standing still with no live target is not reported.
            if (!hasLive) return;
            w.LastLog = now;

            NavMeshAgent agent = ai.agent;
            bool onMesh = agent != null && agent.isOnNavMesh;
            PlayerControllerB who = ai.targetPlayer;
            string line = "Shy Guy immobile en rage depuis " + (int)(now - w.Since) + " s : cible "
                + (who != null ? who.playerUsername + (who.isInsideFactory ? " (dedans)" : " (dehors)") : "aucune")
                + ", Shy Guy " + (ai.isOutside ? "dehors" : "dedans")
                + ", sur la zone de déplacement : " + (onMesh ? "oui" : "non")
                + ", " + targets.Count + " cible(s).";
            // Hors de la zone de déplacement, il est replacé sur le point le plus proche
            // trouvé dans un rayon de 12 m.
            NavMeshHit onTheMesh;
            // If no mesh point lies within 12 m, SamplePosition fails and the stillness is only
            // logged.
            if (agent != null && !onMesh && NavMesh.SamplePosition(pos, out onTheMesh, 12f, NavMesh.AllAreas))
            {
                agent.Warp(onTheMesh.position);
                line += " Replacé sur la zone de déplacement.";
            }
            Plugin.Log.LogWarning(line);
            NetDiag.Write(line);
        }
    }
}
