// Stand-in for the Y4NGZUpgrades mod (not the mod itself): its plugin class.
using BepInEx;

namespace Y4NGZUpgrades
{
    [BepInPlugin("Y4NGZUpgrades", "Y4NGZUpgrades", "1.4.2")]
    public partial class Y4NGZUpgradesPlugin : BaseUnityPlugin
    {
    }
}
