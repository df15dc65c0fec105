// Stand-in for the RuntimeIcons mod (not the mod itself): its plugin.
using BepInEx;

namespace RuntimeIcons
{
    [BepInPlugin("RuntimeIcons", "RuntimeIcons", "1.0.0")]
    public partial class RuntimeIconsPlugin : BaseUnityPlugin
    {
    }
}
