// Stand-in for the Biodiversity mod (not the mod itself): its plugin. Partial, so that the parts
// other fixes need can be added in files of their own.
using BepInEx;

namespace Biodiversity
{
    [BepInPlugin("Biodiversity", "Biodiversity", "0.2.0")]
    public partial class BiodiversityPlugin : BaseUnityPlugin
    {
    }
}
