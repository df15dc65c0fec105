// Stand-in for the Chameleon mod (not the mod itself): its plugin.
using BepInEx;

namespace Chameleon
{
    [BepInPlugin("Chameleon", "Chameleon", "1.0.0")]
    public partial class ChameleonPlugin : BaseUnityPlugin
    {
    }
}
