// Stand-in for the WaterGunLib mod (not the mod itself): its plugin class, so that BepInEx loads
// the assembly.
using BepInEx;

namespace WaterGunLib
{
    [BepInPlugin("WaterGunLib", "WaterGunLib", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
