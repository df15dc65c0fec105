// Stand-in for the LegendWeathers mod (not the mod itself): its plugin.
using BepInEx;

namespace LegendWeathers
{
    [BepInPlugin("LegendWeathers", "LegendWeathers", "1.0.0")]
    public class LegendWeathersPlugin : BaseUnityPlugin
    {
    }
}
