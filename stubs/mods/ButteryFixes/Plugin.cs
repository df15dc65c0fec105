// Stand-in for the Buttery Fixes mod (not the mod itself): its plugin class, so that BepInEx loads
// the assembly.
using BepInEx;

namespace ButteryFixes
{
    [BepInPlugin("ButteryFixes", "Buttery Fixes", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
