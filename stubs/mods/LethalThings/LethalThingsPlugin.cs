// Stand-in for the LethalThings mod (not the mod itself): its plugin class, so that BepInEx loads
// the assembly.
using BepInEx;

namespace LethalThings
{
    [BepInPlugin("LethalThings", "LethalThings", "0.10.7")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
