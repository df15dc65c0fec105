// Stand-in for the HeavyItemSCPs mod (not the mod itself): its plugin.
using BepInEx;

namespace HeavyItemSCPs
{
    [BepInPlugin("HeavyItemSCPs", "HeavyItemSCPs", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
    }
}
