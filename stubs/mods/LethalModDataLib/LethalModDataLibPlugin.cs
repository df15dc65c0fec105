// Stand-in for the LethalModDataLib mod (not the mod itself): its plugin. Once every plugin is
// loaded (Start), it registers the [ModData] members of every plugin's assembly.
using BepInEx;
using LethalModDataLib.Features;

namespace LethalModDataLib
{
    [BepInPlugin("MaxWasUnavailable.LethalModDataLib", "LethalModDataLib", "1.2.2")]
    public partial class LethalModDataLibPlugin : BaseUnityPlugin
    {
        private void Start()
        {
            ModDataAttributeCollector.RegisterModDataAttributes();
        }
    }
}
