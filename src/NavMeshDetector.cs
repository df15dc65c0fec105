/*
 * Warns when a NavMeshAgent is asked for a destination or a path while it is disabled or not on a
 * navmesh. One prefix serves both methods and uses __originalMethod to tell them apart;
 * CalculatePath is patched only if it is found. Each pair of method and object name is reported
 * once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace PeldaRex
{
    internal static class NavMeshDetector
    {
        /// <summary>
        /// Keys are "Method:objectName"; after more than 30 entries, reporting stops altogether.
        /// </summary>
        private static readonly HashSet<string> Seen = new HashSet<string>();

        internal static bool Apply(Harmony h)
        {
            MethodInfo set = AccessTools.Method(typeof(NavMeshAgent), "SetDestination", new Type[] { typeof(Vector3) });
            MethodInfo calc = AccessTools.Method(typeof(NavMeshAgent), "CalculatePath", new Type[] { typeof(Vector3), typeof(NavMeshPath) });
            if (set == null) return false;
            h.Patch(set, prefix: new HarmonyMethod(typeof(NavMeshDetector), "Prefix"));
            if (calc != null) h.Patch(calc, prefix: new HarmonyMethod(typeof(NavMeshDetector), "Prefix"));
            return true;
        }

        private static void Prefix(NavMeshAgent __instance, MethodBase __originalMethod)
        {
            try
            {
                if (__instance == null) return;
                // && binds tighter than ||, so this returns when the agent is enabled and on a
                // navmesh, or when the cap has been passed.
                if (__instance.isActiveAndEnabled && __instance.isOnNavMesh || Seen.Count > 30) return;
                string name = __instance.gameObject.name;
                // HashSet.Add returns false for a pair seen before, which suppresses repeated
                // warnings for the same object.
                if (!Seen.Add(__originalMethod.Name + ":" + name)) return;
                StartOfRound sor = StartOfRound.Instance;
                Plugin.Log.LogWarning("Diagnostic navigation : « " + name + " » appelle " + __originalMethod.Name + " sans sol de navigation sous lui" + (sor != null && sor.inShipPhase ? " (en orbite)" : "") + ", position " + __instance.transform.position + ". Appelant : " + Pile.Caller(1, 5) + ".");
            }
            catch (Exception) {}
        }
    }
}
