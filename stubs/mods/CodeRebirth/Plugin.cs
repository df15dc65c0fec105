// Stand-in for the CodeRebirth mod (not the mod itself): its plugin. Partial, so that the parts
// other fixes need can be added in files of their own.
using BepInEx;

namespace CodeRebirth.src
{
    [BepInPlugin("CodeRebirth", "CodeRebirth", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
    }
}
