// Stand-in for the LethalCCTV mod (not the mod itself): Y4NGZ Core's OpenBodyCams compatibility
// module. Each tick it switches off the ship's big monitor, turns off the main body cam (the one
// shown there) and hooks OpenBodyCams so that the big monitor never shows the followed player's
// view: the fault, the view belongs on the big monitor.
using System;
using HarmonyLib;
using UnityEngine;

namespace Y4NGZCompany.Core.Compat
{
    public static partial class OpenBodyCamsCompat
    {
        public const string HarmonyId = "com.y4ngz.company.lethalcctv.OpenBodyCamsCompat";

        public static bool ShipMonitorSuppressed;

        private static Type BodyCamType => AccessTools.TypeByName("OpenBodyCams.BodyCamComponent");

        // Called by the mod every frame while OpenBodyCams is loaded.
        public static void Tick()
        {
            if (BodyCamType == null) return;
            EnsureMapCameraConditionsPatch();
            SuppressShipMonitor();
            object main = GetMainBodyCam();
            if (main != null) SetBodyCamCameraEnabled(main, false);
        }

        public static object GetMainBodyCam()
        {
            return AccessTools.Field(BodyCamType, "MainBodyCam").GetValue(null);
        }

        public static void SuppressShipMonitor()
        {
            ShipMonitorSuppressed = true;
        }

        public static void SetBodyCamCameraEnabled(object bodyCam, bool enabled)
        {
            ((Behaviour)bodyCam).enabled = enabled;
        }

        public static void EnsureMapCameraConditionsPatch()
        {
            var target = AccessTools.Method(BodyCamType, "ShowsOnShipMonitor");
            if (Harmony.GetPatchInfo(target)?.Owners.Contains(HarmonyId) == true) return;
            new Harmony(HarmonyId).Patch(target, prefix: new HarmonyMethod(typeof(OpenBodyCamsCompat), nameof(NotOnShipMonitor)));
        }

        private static bool NotOnShipMonitor(ref bool __result)
        {
            __result = false;
            return false;
        }
    }
}
