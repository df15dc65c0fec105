// Stand-in for the UniversalRadar mod (not the mod itself): its plugin.
using BepInEx;

namespace UniversalRadar
{
    [BepInPlugin("UniversalRadar", "UniversalRadar", "1.0.0")]
    public partial class UniversalRadarPlugin : BaseUnityPlugin
    {
    }
}
