// Stand-in for the Matty's Fixes mod (not the mod itself): its plugin.
using BepInEx;

namespace MattyFixes
{
    [BepInPlugin("MattyFixes", "Matty's Fixes", "1.1.0")]
    public partial class MattyFixesPlugin : BaseUnityPlugin
    {
    }
}
