// Stand-in for the ScannableTools mod (not the mod itself): its patch on GrabbableObject.Start,
// which gives a tool (an item that is not scrap) without a scan node one of its own.
using UnityEngine;

namespace ScannableTools
{
    public static partial class GrabbableObjectPatch
    {
        public static void StartPostfix(GrabbableObject __instance)
        {
            if (__instance.itemProperties == null || __instance.itemProperties.isScrap) return;
            if (__instance.GetComponentInChildren<ScanNodeProperties>(true) != null) return;
            var node = new GameObject("ScanNode (ScannableTools)");
            node.transform.SetParent(__instance.transform, false);
            node.AddComponent<BoxCollider>();
            ScanNodeProperties props = node.AddComponent<ScanNodeProperties>();
            props.headerText = __instance.itemProperties.itemName;
            props.nodeType = 0;
        }
    }
}
