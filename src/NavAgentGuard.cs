/*
 * Blocks navigation requests from agents that cannot use them, instead of letting the engine
 * report an error. Apply patches SetDestination, and also CalculatePath when that overload exists.
 * Each prefix asks Usable whether the agent is active and on a NavMesh. If it is not, the prefix
 * calls Note, sets the result to false and skips the engine method. Note counts every refusal but
 * logs only the first request for each method and object name, with up to four outside calling
 * methods found by Caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace PeldaRex
{
    // des IA de créatures demandent un chemin (« SetDestination », « CalculatePath ») alors
    // que leur NavMeshAgent est inactif ou n'est pas sur un NavMesh (par exemple en orbite), ce qui
    // lève une erreur à chaque demande. Dans ce cas, la demande est refusée sans erreur (résultat
    // false, chemin vidé) et notée une fois par agent et par méthode, avec ses appelants.
    internal static class NavAgentGuard
    {
        /// <summary>
        /// Keys look like "SetDestination:name", built from the GameObject name, so several agents
        /// with the same name share one log line per method.
        /// </summary>
        private static readonly HashSet<string> Seen = new HashSet<string>();
        private static int _blocked;

        internal static bool Apply(Harmony h)
        {
            var set = AccessTools.Method(typeof(NavMeshAgent), "SetDestination", new[] { typeof(Vector3) });
            var comp = AccessTools.Method(typeof(NavMeshAgent), "CalculatePath",
                new[] { typeof(Vector3), typeof(NavMeshPath) });
            // Without SetDestination nothing is patched and the guard reports failure;
            // CalculatePath is optional.
            if (set == null) return false;
            h.Patch(set, prefix: new HarmonyMethod(typeof(NavAgentGuard), nameof(SetPrefix)));
            if (comp != null)
                h.Patch(comp, prefix: new HarmonyMethod(typeof(NavAgentGuard), nameof(CalcPrefix)));
            return true;
        }

        private static bool Usable(NavMeshAgent agent)
        {
            // A null agent, or a failure while reading its state, counts as usable, so the
            // engine's own method runs unchanged.
            try { return agent == null || (agent.isActiveAndEnabled && agent.isOnNavMesh); }
            catch (Exception) { return true; }
        }

        private static bool SetPrefix(NavMeshAgent __instance, ref bool __result)
        {
            if (Usable(__instance)) return true; // chemin normal
            Note(__instance, "SetDestination");
            __result = false; // destination refusée
            return false;
        }

        /// <summary>
        /// __1 is the path passed as the second argument; it is emptied so the caller does not read
        /// corners from an earlier search.
        /// </summary>
        private static bool CalcPrefix(NavMeshAgent __instance, NavMeshPath __1, ref bool __result)
        {
            if (Usable(__instance)) return true;
            Note(__instance, "CalculatePath");
            try { if (__1 != null) __1.ClearCorners(); } catch (Exception) { }
            __result = false;
            return false;
        }

        private static void Note(NavMeshAgent agent, string what)
        {
            _blocked++;
            try
            {
                string name = agent.gameObject.name;
                // Once more than 30 keys are stored, nothing more is logged, so the set stops at
                // 31 entries. Repeated requests are still counted in _blocked.
                if (Seen.Count > 30 || !Seen.Add(what + ":" + name)) return;
                Plugin.Log.LogInfo("Navigation : « " + name + " » demande un chemin (" + what
                    + ") sans navmesh sous lui" + (StartOfRound.Instance != null && StartOfRound.Instance.inShipPhase
                    ? ", en orbite" : "") + " : demande ignorée sans erreur. Appelant : " + Caller(1) + ".");
            }
            catch (Exception) { }
        }

        internal static string Caller(int skip)
        {
            try
            {
                // A skip of 1 drops Caller's own frame. PeldaRex and UnityEngine.AI frames are
                // filtered out by the loop below.
                var st = new StackTrace(skip, false);
                var parts = new List<string>();
                for (int i = 0; i < st.FrameCount && parts.Count < 4; i++)
                {
                    var mth = st.GetFrame(i).GetMethod();
                    if (mth == null || mth.DeclaringType == null) continue;
                    string t = mth.DeclaringType.FullName ?? mth.DeclaringType.Name;
                    if (t.StartsWith("PeldaRex", StringComparison.Ordinal)
                        || t.StartsWith("UnityEngine.AI", StringComparison.Ordinal)) continue;
                    parts.Add(t + "." + mth.Name);
                }
                // "?" means no frame was kept or the stack could not be read.
                return parts.Count > 0 ? string.Join(" ← ", parts.ToArray()) : "?";
            }
            catch (Exception) { return "?"; }
        }
    }
}
