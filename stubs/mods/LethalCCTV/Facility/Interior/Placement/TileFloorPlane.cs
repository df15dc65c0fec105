// Stand-in for the LethalCCTV mod (not the mod itself): the declared floor of a room (the height of
// the tile's origin) and the "above the floor plane" test of the placement checks.
using DunGen;

namespace Y4NGZCompany.Facility.Interior.Placement
{
    public static partial class TileFloorPlane
    {
        public static bool TryResolve(Tile tile, out float floorY)
        {
            floorY = tile != null ? tile.transform.position.y : 0f;
            return tile != null;
        }
    }

    public static partial class TileFloorPlaneMath
    {
        public static bool IsAboveFloorPlane(float hitY, float dominantFloorY, float tolerance)
        {
            return hitY - dominantFloorY > tolerance;
        }
    }
}
