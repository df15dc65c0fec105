using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // GoodItemScan: a scan node whose collider is disabled is no longer considered valid,
    // so it is not shown by the scan.
    internal static class ScanFilter
    {
        internal static bool Apply(Harmony h)
        {
            var validator = TypeIndex.Find("GoodItemScan.ScanValidator");
            if (validator == null)
            {
                return false;
            }
            var isValid = AccessTools.Method(validator, "IsScanNodeValid", new[] { typeof(ScanNodeProperties) });
            // A postfix that writes '__result' as a bool needs the patched method to return bool.
            if (isValid == null || isValid.ReturnType != typeof(bool))
            {
                return false;
            }
            h.Patch(isValid, postfix: new HarmonyMethod(typeof(ScanFilter), nameof(HideDisabledNodes)));
            return true;
        }

        /// <summary>
        /// '__0' binds the first argument by position, so the other mod's parameter name does not
        /// matter.
        /// </summary>
        private static void HideDisabledNodes(ScanNodeProperties __0, ref bool __result)
        {
            // Nodes already judged invalid, or null, are left as they are. A node with no Collider
            // component keeps its result.
            if (!__result || __0 == null)
            {
                return;
            }
            // Only nodes already judged valid are checked; a disabled collider makes them invalid.
            if (__0.TryGetComponent<Collider>(out var col) && !col.enabled)
            {
                __result = false;
            }
        }
    }
}
