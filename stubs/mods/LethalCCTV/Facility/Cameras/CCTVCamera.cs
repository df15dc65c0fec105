// Stand-in for the LethalCCTV mod (not the mod itself): a placed camera, which gives itself a scan
// node child. The node's only collider is a sphere (a round trigger), and GoodItemScan accepts only
// nodes with a box: the camera never shows in its scan.
using UnityEngine;

namespace Y4NGZCompany.Facility.Cameras
{
    public class CCTVCamera : MonoBehaviour
    {
        // Adds the scan node child once; a later call finds it and leaves it as it is.
        public void EnsureCameraScanNode()
        {
            if (transform.Find("LethalCCTV_CameraScanNode") != null) return;
            var node = new GameObject("LethalCCTV_CameraScanNode");
            node.transform.SetParent(transform, false);
            node.transform.localPosition = new Vector3(0f, 0.2f, 0f);
            ScanNodeProperties scan = node.AddComponent<ScanNodeProperties>();
            scan.headerText = "CCTV Camera";
            scan.subText = name;
            scan.maxRange = 12;
            scan.minRange = 1;
            SphereCollider sight = node.AddComponent<SphereCollider>();
            sight.isTrigger = true;
            sight.radius = 0.4f;
        }
    }
}
