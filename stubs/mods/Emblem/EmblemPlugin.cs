// Stand-in for the Emblem mod (not the mod itself): its plugin.
using BepInEx;

namespace Emblem
{
    [BepInPlugin("Darkbrewery.Emblem", "Emblem", "1.0.0")]
    public class EmblemPlugin : BaseUnityPlugin
    {
    }
}
