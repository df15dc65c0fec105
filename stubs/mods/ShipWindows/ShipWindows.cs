// Stand-in for the ShipWindows mod (not the mod itself): its plugin, which fills the window
// registry in Awake from this player's own settings file (nothing asks the host), each window
// always unlocked or not as that file says (off by default).
using BepInEx;

namespace ShipWindows
{
    [BepInPlugin("ShipWindows", "ShipWindows", "1.0.0")]
    public class ShipWindows : BaseUnityPlugin
    {
        public static WindowRegistry windowRegistry;

        private void Awake()
        {
            windowRegistry = new WindowRegistry();
            foreach (string name in new[] { "Left Window", "Right Window", "Floor Window" })
            {
                bool unlocked = Config.Bind(name, "AlwaysUnlocked", false, "Window in the ship without buying it.").Value;
                windowRegistry.Windows.Add(new WindowInfo { windowName = name, alwaysUnlocked = unlocked });
            }
        }
    }
}
