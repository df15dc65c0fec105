// Stand-in for the LethalCCTV mod (not the mod itself): the checks of a placement pose. The floor
// under the pose must be found (else "floor-contact-fail") and must not stand above the room's
// declared floor: in caves, where the rock floor is higher than the room's origin, every pose is
// refused.
using UnityEngine;

namespace Y4NGZCompany.Facility.Interior.Placement
{
    public static partial class PlacementValidator
    {
        private const float Tolerance = 0.2f;

        // The floor straight under the pose.
        public static bool ValidateCheap(Vector3 position, float floorY)
        {
            if (!Physics.Raycast(position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 1f))
                return false;
            return !TileFloorPlaneMath.IsAboveFloorPlane(hit.point.y, floorY, Tolerance);
        }

        // The floor under the pose's four corners (30 cm around).
        public static bool HasStableFloorSupport(Vector3 position, float floorY)
        {
            foreach (Vector3 corner in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
            {
                if (!Physics.Raycast(position + corner * 0.3f + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 1f))
                    return false;
                if (TileFloorPlaneMath.IsAboveFloorPlane(hit.point.y, floorY, Tolerance))
                    return false;
            }
            return true;
        }
    }
}
