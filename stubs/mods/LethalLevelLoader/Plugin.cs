// Stand-in for the LethalLevelLoader mod (not the mod itself): its plugin.
using BepInEx;

namespace LethalLevelLoader
{
    [BepInPlugin("imabatby.lethallevelloader", "LethalLevelLoader", "1.4.0")]
    public partial class Plugin : BaseUnityPlugin
    {
    }
}
