// Stand-in for the InsanityMod mod (not the mod itself): its plugin.
using BepInEx;

namespace InsanityMod
{
    [BepInPlugin("InsanityMod", "InsanityMod", "1.0.0")]
    public partial class InsanityModPlugin : BaseUnityPlugin
    {
    }
}
