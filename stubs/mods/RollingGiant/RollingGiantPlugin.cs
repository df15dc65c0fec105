// Stand-in for the Rolling Giant mod (not the mod itself): its plugin class, so that BepInEx loads
// the assembly.
using BepInEx;

namespace RollingGiant
{
    [BepInPlugin("RollingGiant", "Rolling Giant", "2.6.1")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
