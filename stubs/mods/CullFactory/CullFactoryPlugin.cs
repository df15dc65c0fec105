// Stand-in for the CullFactory mod (not the mod itself): its plugin.
using BepInEx;

namespace CullFactory
{
    [BepInPlugin("CullFactory", "CullFactory", "1.5.0")]
    public partial class CullFactoryPlugin : BaseUnityPlugin
    {
    }
}
