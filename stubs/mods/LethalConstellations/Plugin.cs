// Stand-in for the LethalConstellations mod (not the mod itself): its plugin.
using BepInEx;

namespace LethalConstellations
{
    [BepInPlugin("com.github.darmuh.LethalConstellations", "LethalConstellations", "0.3.3")]
    [BepInDependency("imabatby.lethallevelloader")]
    public partial class Plugin : BaseUnityPlugin
    {
    }
}
