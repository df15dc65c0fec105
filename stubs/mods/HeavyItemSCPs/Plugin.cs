// Stand-in for the HeavyItemSCPs mod (not the mod itself): its plugin.
using BepInEx;

namespace HeavyItemSCPs
{
    [BepInPlugin("ProjectSCP.HeavyItemSCPs", "HeavyItemSCPs", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
    }
}
