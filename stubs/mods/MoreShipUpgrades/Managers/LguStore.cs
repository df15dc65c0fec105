// Stand-in for the Lategame Upgrades mod (not the mod itself): LguStore, the store of upgrades.
// It exists only once the game scene has started; when it starts it rebuilds its upgrade list from
// the upgrades registered with it (other mods' ones included).
using System.Collections.Generic;
using Unity.Netcode;

namespace MoreShipUpgrades.Managers
{
    public class LguStore : NetworkBehaviour
    {
        public static LguStore Instance;

        // Upgrades registered by Lategame Upgrades and by other mods (the Cruiser upgrades).
        public static readonly List<string> RegisteredUpgrades = new List<string>();

        // The store's upgrade list, as last rebuilt.
        public List<string> upgrades = new List<string>();

        private void Start()
        {
            Instance = this;
            RebuildUpgrades();
        }

        public void RebuildUpgrades()
        {
            upgrades = new List<string>(RegisteredUpgrades);
        }
    }
}
