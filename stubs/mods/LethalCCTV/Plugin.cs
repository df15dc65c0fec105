// Stand-in for the LethalCCTV mod (not the mod itself): its plugin class, which keeps the mod's
// log for the mod's own code (Y4NGZ Core and the facility's cameras, supports and lockdown).
using BepInEx;
using BepInEx.Logging;

namespace Y4NGZCompany
{
    [BepInPlugin(GUID, "LethalCCTV", "1.0.0")]
    public class LethalCctvPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.y4ngz.company.lethalcctv";
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
        }
    }
}
