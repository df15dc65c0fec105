// Stand-in for the WesleysInteriorTools mod (not the mod itself): its plugin.
using BepInEx;

namespace WesleysInteriorTools
{
    [BepInPlugin("WesleysInteriorTools", "WesleysInteriorTools", "1.0.0")]
    public partial class WesleysInteriorToolsPlugin : BaseUnityPlugin
    {
    }
}
