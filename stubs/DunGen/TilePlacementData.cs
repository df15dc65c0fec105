// Stand-in for DunGen's TilePlacementData: where a tile sits in the generated plan.
namespace DunGen
{
    public partial class TilePlacementData
    {
        // Depth along the path from the start, 0 to 1.
        public float NormalizedPathDepth;
    }
}
