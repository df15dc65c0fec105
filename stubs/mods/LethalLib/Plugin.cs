// Stand-in for the LethalLib mod (not the mod itself): its plugin class, so that BepInEx loads the
// assembly.
using BepInEx;

namespace LethalLib
{
    [BepInPlugin("LethalLib", "LethalLib", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
