// Stand-in for the JLL mod (not the mod itself): its plugin.
using BepInEx;

namespace JLL
{
    [BepInPlugin("JLL", "JLL", "1.0.0")]
    public class JLLPlugin : BaseUnityPlugin
    {
    }
}
