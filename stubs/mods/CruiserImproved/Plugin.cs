// Stand-in for the CruiserImproved mod (not the mod itself): its plugin, whose OnDestroy (when
// the game closes and destroys every object) runs the mod's network cleanup.
using BepInEx;
using CruiserImproved.Network;

namespace CruiserImproved
{
    [BepInPlugin("DiggC.CruiserImproved", "CruiserImproved", "1.4.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void OnDestroy()
        {
            NetworkSync.Cleanup();
        }
    }
}
