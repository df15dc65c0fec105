// Stand-in for the LethalCasino mod (not the mod itself): its plugin class, so that BepInEx loads
// the assembly.
using BepInEx;

namespace LethalCasino
{
    [BepInPlugin("LethalCasino", "LethalCasino", "1.1.2")]
    public partial class Plugin : BaseUnityPlugin
    {
    }
}
