// Stand-in for the GoodItemScan mod (not the mod itself): which scan nodes the scan shows. A node
// of an object moved to the other dimension (Upside Down vs normal world) keeps its object active,
// only its collider is disabled, and the check does not look at the collider: it is still shown.
using UnityEngine;

namespace GoodItemScan
{
    public static class ScanValidator
    {
        public static bool IsScanNodeValid(ScanNodeProperties scanNodeProperties)
        {
            return scanNodeProperties != null && scanNodeProperties.gameObject.activeInHierarchy;
        }
    }
}
