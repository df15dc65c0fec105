// Stand-in for the SCP-1507 mod (not the mod itself): its plugin class, so that BepInEx loads
// the assembly.
using BepInEx;

namespace SCP1507
{
    [BepInPlugin("SCP1507", "SCP-1507", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
