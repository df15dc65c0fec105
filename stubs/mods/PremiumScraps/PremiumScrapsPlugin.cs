// Stand-in for the PremiumScraps mod (not the mod itself): its plugin.
using BepInEx;

namespace PremiumScraps
{
    [BepInPlugin("PremiumScraps", "PremiumScraps", "1.0.0")]
    public partial class PremiumScrapsPlugin : BaseUnityPlugin
    {
    }
}
