// Stand-in for the LethalCCTV mod (not the mod itself): the candidate poses for the console and the
// stashes, each checked against its room's declared floor before it is kept.
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace Y4NGZCompany.Facility.Interior.Placement
{
    public static partial class InteriorPlacementService
    {
        public static readonly List<SupportPose> Candidates = new List<SupportPose>();

        public static bool TryAddCandidate(Tile tile, Vector3 position, Vector3 interactionPoint)
        {
            if (!TileFloorPlane.TryResolve(tile, out float floorY)) return false;
            if (!PlacementValidator.ValidateCheap(position, floorY) || !PlacementValidator.HasStableFloorSupport(position, floorY))
            {
                LethalCctvPlugin.Log.LogDebug("Pose refusée dans " + tile.name + " : floor-contact-fail.");
                return false;
            }
            Candidates.Add(new SupportPose { Tile = tile, Position = position });
            return true;
        }
    }
}
