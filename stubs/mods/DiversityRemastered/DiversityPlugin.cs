// Stand-in for the Diversity Remastered mod (not the mod itself): its plugin.
using BepInEx;

namespace DiversityRemastered
{
    [BepInPlugin("Chaos.Diversity", "Diversity Remastered", "1.0.0")]
    public partial class DiversityPlugin : BaseUnityPlugin
    {
    }
}
