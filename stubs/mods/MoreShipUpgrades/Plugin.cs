// Stand-in for the Lategame Upgrades mod (not the mod itself): its plugin class, so that BepInEx
// loads the assembly.
using BepInEx;

namespace MoreShipUpgrades
{
    [BepInPlugin("LategameUpgrades", "Lategame Upgrades", "3.12.0")]
    public partial class Plugin : BaseUnityPlugin
    {
    }
}
