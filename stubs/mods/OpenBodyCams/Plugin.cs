// Stand-in for the OpenBodyCams mod (not the mod itself): its plugin class, and the body cam whose
// main instance shows the followed player's view on the ship's big monitor.
using BepInEx;
using UnityEngine;

namespace OpenBodyCams
{
    [BepInPlugin(GUID, "OpenBodyCams", "2.0.0")]
    public partial class OpenBodyCamsPlugin : BaseUnityPlugin
    {
        public const string GUID = "OpenBodyCams";
    }

    public partial class BodyCamComponent : MonoBehaviour
    {
        // The body cam of the ship's big monitor.
        public static BodyCamComponent MainBodyCam;

        // Whether the big monitor shows this body cam's view.
        public bool ShowsOnShipMonitor()
        {
            return this == MainBodyCam && enabled;
        }
    }
}
