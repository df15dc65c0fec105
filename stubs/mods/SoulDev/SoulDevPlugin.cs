// Stand-in for the Soul Devourer mod (CaveDwellersSoulDevourer; not the mod itself): its plugin
// class, so that BepInEx loads the assembly.
using BepInEx;

namespace SoulDev
{
    [BepInPlugin("SoulDev.CaveDwellersSoulDevourer", "CaveDwellersSoulDevourer", "6.3.2")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
