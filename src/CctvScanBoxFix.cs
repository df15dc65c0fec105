using System;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// Caméras de LethalCCTV : après EnsureCameraScanNode, le nœud de scan de la
    /// caméra reçoit une boîte de déclenchement s'il n'en a pas, centrée comme sa
    /// sphère et de côté égal au diamètre de celle-ci (0,6 sans sphère).
    /// </summary>
    static class CctvScanBoxFix
    {
        internal static bool Apply(Harmony h)
        {
            Type camera = TypeIndex.Find("Y4NGZCompany.Facility.Cameras.CCTVCamera");
            var m = camera == null ? null : AccessTools.Method(camera, "EnsureCameraScanNode");
            if (m == null) return false;
            h.Patch(m, postfix: new HarmonyMethod(typeof(CctvScanBoxFix), "AddBox"));
            return true;
        }

        static void AddBox(MonoBehaviour __instance)
        {
            try
            {
                if (__instance == null) return;
                Transform node = __instance.transform.Find("LethalCCTV_CameraScanNode");
                // An existing box is kept, so repeated calls add at most one.
                if (node == null || node.GetComponent<BoxCollider>() != null) return;
                SphereCollider sphere = node.GetComponent<SphereCollider>();
                var box = node.gameObject.AddComponent<BoxCollider>();
                // Set as a trigger, so the box blocks no physics.
                box.isTrigger = true;
                box.center = sphere != null ? sphere.center : Vector3.zero;
                // The side equals the sphere's diameter: radius 0.4 gives a 0.8 cube. With no
                // sphere, 0.3 * 2 gives 0.6.
                box.size = Vector3.one * ((sphere != null ? sphere.radius : 0.3f) * 2f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Caméras de LethalCCTV : boîte de scan pas ajoutée (" + e.Message + ").");
            }
        }
    }
}
