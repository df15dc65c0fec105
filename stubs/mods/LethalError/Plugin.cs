// Stand-in for the LethalError mod (not the mod itself): its plugin class, so that BepInEx loads
// the assembly.
using BepInEx;

namespace LethalError
{
    [BepInPlugin("LethalError", "LethalError", "1.0.4")]
    public partial class Plugin : BaseUnityPlugin
    {
    }
}
