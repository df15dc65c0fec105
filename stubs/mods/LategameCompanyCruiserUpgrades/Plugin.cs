// Stand-in for the Lategame Company Cruiser Upgrades mod (not the mod itself): its plugin class, so
// that BepInEx loads the assembly (PluginAvance checks its name, LategameCompanyCruiserUpgrades).
using BepInEx;

namespace LategameCompanyCruiserUpgrades
{
    [BepInPlugin("LategameCompanyCruiserUpgrades", "Lategame Company Cruiser Upgrades", "1.3.0")]
    [BepInDependency("LategameUpgrades")]
    [BepInDependency("ButteRyBalance", BepInDependency.DependencyFlags.SoftDependency)]
    public partial class Plugin : BaseUnityPlugin
    {
    }
}
