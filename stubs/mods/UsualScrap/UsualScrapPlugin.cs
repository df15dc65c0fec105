// Stand-in for the UsualScrap mod (not the mod itself): its plugin.
using BepInEx;

namespace UsualScrap
{
    [BepInPlugin("UsualScrap", "UsualScrap", "1.0.0")]
    public partial class UsualScrapPlugin : BaseUnityPlugin
    {
    }
}
