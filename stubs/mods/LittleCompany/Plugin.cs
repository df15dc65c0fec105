// Stand-in for the LittleCompany mod (not the mod itself): its plugin class, so that BepInEx loads
// the assembly, and its log source.
using BepInEx;
using BepInEx.Logging;

namespace LittleCompany
{
    [BepInPlugin("LittleCompany", "LittleCompany", "1.4.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
        }
    }
}
