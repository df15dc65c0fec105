// Stand-in for the TooManyEmotes mod (not the mod itself): its plugin class, so that BepInEx loads
// the assembly.
using BepInEx;

namespace TooManyEmotes
{
    [BepInPlugin("TooManyEmotes", "TooManyEmotes", "2.3.0")]
    public partial class Plugin : BaseUnityPlugin
    {
    }
}
