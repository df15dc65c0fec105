// Stand-in for the LethalCCTV mod (not the mod itself): the host's placement of the supports
// (Company stashes, console) each round. Each room is served once (HashSet<Tile>.Contains), so a
// giant room gets a single support; the authored stash slots are cut to the target count before
// placing, so a refused slot goes to auto placement although other authored slots were found; and
// "ready" only asks whether we are the server, so supports are placed again while the network is
// shutting down.
using System.Collections;
using System.Collections.Generic;
using DunGen;
using Unity.Netcode;
using UnityEngine;

namespace Y4NGZCompany.Facility.Interior
{
    public static partial class InteriorSupportSpawner
    {
        // Positions of the supports placed this round.
        public static readonly List<Vector3> Placed = new List<Vector3>();

        public static bool IsSupportSpawnReady()
        {
            return NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        }

        // One support per room, in the order of the poses; returns how many were placed.
        public static int TrySpawnForRound(List<SupportPose> poses)
        {
            var served = new HashSet<Tile>();
            int count = 0;
            foreach (SupportPose pose in poses)
            {
                if (served.Contains(pose.Tile)) continue;
                served.Add(pose.Tile);
                Placed.Add(pose.Position);
                count++;
            }
            return count;
        }

        // The same, one pose per frame.
        public static IEnumerator SpawnForRoundRoutine(List<SupportPose> poses)
        {
            var served = new HashSet<Tile>();
            foreach (SupportPose pose in poses)
            {
                if (!served.Contains(pose.Tile))
                {
                    served.Add(pose.Tile);
                    Placed.Add(pose.Position);
                }
                yield return null;
            }
        }

        // The authored stash slots used this round, out of the compatible ones found.
        public static List<Transform> TrySelectCompanyStashes(List<Transform> compatible, int target)
        {
            return compatible.GetRange(0, Mathf.Min(target, compatible.Count));
        }

        // Places `target` stashes: the selected authored slots first (a slot where a support already
        // stands is refused), then auto placement; returns how many went to auto placement.
        public static int PlaceCompanyStashes(List<Transform> compatible, int target)
        {
            int authored = 0;
            foreach (Transform slot in TrySelectCompanyStashes(compatible, target))
            {
                if (authored == target) break;
                if (Placed.Exists(p => Vector3.Distance(p, slot.position) < 1f)) continue;
                Placed.Add(slot.position);
                authored++;
            }
            return target - authored;
        }
    }
}
