// Stand-in for the Celestial Tint mod (not the mod itself): its plugin class, so that BepInEx loads
// the assembly.
using BepInEx;

namespace CelestialTint
{
    [BepInPlugin("CelestialTint", "Celestial Tint", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
