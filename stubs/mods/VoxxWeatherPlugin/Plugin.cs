// Stand-in for the LethalElements (VoxxWeatherPlugin) mod (not the mod itself): its plugin class, so that BepInEx loads
// the assembly.
using BepInEx;

namespace VoxxWeatherPlugin
{
    [BepInPlugin("VoxxWeatherPlugin", "LethalElements", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
