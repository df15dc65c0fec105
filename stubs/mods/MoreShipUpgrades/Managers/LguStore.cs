// Stand-in for the Lategame Upgrades mod (not the mod itself): LguStore, the store of upgrades.
// It exists only once the game scene has started; when it starts it rebuilds its upgrade list.
using Unity.Netcode;

namespace MoreShipUpgrades.Managers
{
    public class LguStore : NetworkBehaviour
    {
        public static LguStore Instance;

        // Set by RebuildUpgrades: the upgrade list (other mods' upgrades included) is up to date.
        public bool upgradesBuilt;

        private void Start()
        {
            Instance = this;
            RebuildUpgrades();
        }

        public void RebuildUpgrades()
        {
            upgradesBuilt = true;
        }
    }
}
