// Stand-in for the LethalCCTV mod (not the mod itself): the inside entrances that the console,
// stashes and cameras must be reachable from. Only the entrance doors count: in the Mineshaft the
// caves are reached by the elevator, whose bottom is not an entrance, so the caves count as
// unreachable.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Y4NGZCompany.Facility.Interior
{
    public static partial class InteriorAnchorService
    {
        // The inside entrance doors' positions that stand on the navmesh (within 1 m).
        public static List<Vector3> FilterValidEntrancePositions(List<Vector3> entrances)
        {
            var valid = new List<Vector3>();
            foreach (Vector3 door in entrances)
                if (NavMesh.SamplePosition(door, out NavMeshHit hit, 1f, NavMesh.AllAreas))
                    valid.Add(hit.position);
            return valid;
        }
    }
}
