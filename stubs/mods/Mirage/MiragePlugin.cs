// Stand-in for the Mirage mod (not the mod itself): its plugin.
using BepInEx;

namespace Mirage
{
    [BepInPlugin("Mirage", "Mirage", "1.0.0")]
    public partial class MiragePlugin : BaseUnityPlugin
    {
    }
}
