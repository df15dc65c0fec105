// Stand-in for the ImmersiveEntrance mod (not the mod itself): its plugin.
using BepInEx;

namespace com.github.zehsteam.ImmersiveEntrance
{
    [BepInPlugin("com.github.zehsteam.ImmersiveEntrance", "ImmersiveEntrance", "1.0.0")]
    public partial class ImmersiveEntrancePlugin : BaseUnityPlugin
    {
    }
}
