// Stand-in for the Menstalker mod (not the mod itself): its plugin class, so that BepInEx loads
// the assembly.
using BepInEx;

namespace Menstalker_ybdkSKB
{
    [BepInPlugin("Menstalker", "Menstalker", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
