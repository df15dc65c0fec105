// Stand-in for the LCLegDayMod mod (not the mod itself): its plugin.
using BepInEx;

namespace LCLegDayMod
{
    [BepInPlugin("LCLegDayMod", "LCLegDayMod", "1.0.0")]
    public partial class LegDayModPlugin : BaseUnityPlugin
    {
    }
}
