using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace PeldaRex
{
    // ================================================================
    //  Y4NGZ : après FilterValidEntrancePositions, s'il y a un
    //  MineshaftElevatorController en scène, le point de navmesh le
    //  plus proche du bas de l'ascenseur (à 4 m au plus) est ajouté
    //  aux positions retenues, sauf si l'une d'elles est déjà à moins
    //  de 3 m de ce point.
    // ================================================================
    internal static class Y4NGZMineshaftAnchorFix
    {
        private static bool _dit;

        internal static bool Apply(Harmony h)
        {
            var t = TypeIndex.Find("Y4NGZCompany.Facility.Interior.InteriorAnchorService");
            var m = t == null ? null :
                AccessTools.Method(t, "FilterValidEntrancePositions");
            if (m == null) return false;
            h.Patch(m, postfix: new HarmonyMethod(typeof(Y4NGZMineshaftAnchorFix), "Apres"));
            return true;
        }

        private static void Apres(ref List<Vector3> __result)
        {
            try
            {
                if (__result == null) return;
                // Only the first MineshaftElevatorController found is considered.
                var ascenseur = UnityEngine.Object.FindObjectOfType<MineshaftElevatorController>();
                if (ascenseur == null || ascenseur.elevatorBottomPoint == null) return;
                NavMeshHit h;
                // The search radius is 4 m. If there is no navmesh within 4 m of the bottom point,
                // nothing is added.
                if (!NavMesh.SamplePosition(ascenseur.elevatorBottomPoint.position, out h, 4f, NavMesh.AllAreas)) return;
                foreach (var p in __result)
                    if (Vector3.Distance(p, h.position) < 3f) return; // déjà accessible côté Y4NGZ
                // This runs on every call, appending to the list that the call returns.
                __result.Add(h.position);
                if (!_dit)
                {
                    _dit = true;
                    // Count - 1 leaves out the point that was just added.
                    Plugin.Log.LogInfo("Y4NGZ : bas de l'ascenseur de la Mineshaft ajouté aux portes intérieures ("
                        + (__result.Count - 1) + " autre(s)) : les grottes comptent comme accessibles pour la console,"
                        + " les coffres et les caméras (B-323).");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Y4NGZ : ajout du bas de l'ascenseur impossible (" + e.Message + ").");
            }
        }
    }
}
