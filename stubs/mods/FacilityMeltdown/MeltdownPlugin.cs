// Stand-in for the FacilityMeltdown mod (not the mod itself): its plugin.
using BepInEx;

namespace FacilityMeltdown
{
    [BepInPlugin("FacilityMeltdown", "FacilityMeltdown", "2.7.0")]
    public partial class MeltdownPlugin : BaseUnityPlugin
    {
    }
}
