// Stand-in for the LCCutscene mod (not the mod itself): its plugin class, so that BepInEx loads
// the assembly.
using BepInEx;

namespace LCCutscene
{
    [BepInPlugin("LCCutscene", "LCCutscene", "1.0.2")]
    public partial class Plugin : BaseUnityPlugin
    {
    }
}
