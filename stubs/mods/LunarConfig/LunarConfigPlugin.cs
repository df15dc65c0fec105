// Stand-in for the LunarConfig mod (not the mod itself): its plugin.
using BepInEx;

namespace LunarConfig
{
    [BepInPlugin("LunarConfig", "LunarConfig", "1.0.0")]
    [BepInDependency("com.github.teamxiaolan.dawnlib")]
    public class LunarConfigPlugin : BaseUnityPlugin
    {
    }
}
