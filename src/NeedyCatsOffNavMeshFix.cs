// NeedyCats, NeedyCatProp.SetDestinationToPosition : quand l'agent de navigation du chat est inactif ou hors du
// NavMesh (chat posé en l'air, sur un meuble ou un toit), la demande de chemin est sautée au lieu d'une erreur
// « SetDestination » répétée ; les premiers cas sont écrits au journal.
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace PeldaRex
{
    internal static class NeedyCatsOffNavMeshFix
    {
        private static FieldInfo _agent;

        internal static bool Apply(Harmony h)
        {
            Type t = TypeIndex.Find("NeedyCats.NeedyCatProp");
            MethodInfo m = t != null ? AccessTools.Method(t, "SetDestinationToPosition") : null;
            // The field must be a NavMeshAgent, otherwise nothing is patched, so the cast in
            // Prefix matches the field's type.
            _agent = t != null ? AccessTools.Field(t, "agent") : null;
            if (m == null || _agent == null || _agent.FieldType != typeof(NavMeshAgent))
            {
                return false;
            }

            h.Patch(m, prefix: new HarmonyMethod(typeof(NeedyCatsOffNavMeshFix), nameof(Prefix)));
            return true;
        }

        /// <summary>
        /// The cat's type is only known at run time, so the instance arrives as object.
        /// </summary>
        private static bool Prefix(object __instance)
        {
            try
            {
                NavMeshAgent a = _agent.GetValue(__instance) as NavMeshAgent;
                // A null agent lets the original run. Because the check runs on every call,
                // pathing resumes once the agent is active and on the NavMesh again.
                if (a == null || (a.isActiveAndEnabled && a.isOnNavMesh))
                {
                    return true;
                }

                Component c = __instance as Component;
                // Each cat instance is logged once, for at most 20 instances.
                if (c != null && _told.Count < 20 && _told.Add(c.GetInstanceID()))
                {
                    Plugin.Log.LogInfo("NeedyCats : « " + c.name + " » est posé loin de tout sol de navigation, position " + c.transform.position + " (tiroir, étagère ou toit) : il reste sur place jusqu'à ce qu'on le prenne, sans demander de chemin impossible (avant : erreur « SetDestination » toutes les quelques secondes).");
                }

                // false skips the whole SetDestinationToPosition call.
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        private static readonly HashSet<int> _told = new HashSet<int>();
    }
}
