// Stand-in for the TwoRadarMaps mod (not the mod itself): its plugin class, which the fix only
// checks for; the mod's second radar screen is a ManualCameraRenderer added to the terminal after
// the terminal's NetworkObject has listed its behaviours.
using BepInEx;

namespace TwoRadarMaps
{
    [BepInPlugin("Zaggy1024.TwoRadarMaps", "TwoRadarMaps", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
