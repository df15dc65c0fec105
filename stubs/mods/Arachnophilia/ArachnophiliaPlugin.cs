// Stand-in for the Arachnophilia mod (not the mod itself): its plugin class, so that BepInEx loads
// the assembly.
using BepInEx;

namespace Arachnophilia
{
    [BepInPlugin("Arachnophilia", "Arachnophilia", "1.2.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
