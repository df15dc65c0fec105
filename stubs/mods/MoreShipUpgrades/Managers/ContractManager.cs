// Stand-in for the Lategame Upgrades mod (not the mod itself): ContractManager, the contract in
// progress (its kind and the moon it is for).
using Unity.Netcode;

namespace MoreShipUpgrades.Managers
{
    public class ContractManager : NetworkBehaviour
    {
        public static ContractManager Instance;

        // Kind of the contract in progress ("Defusal", "Exterminator"...); "" when none.
        public string contractType = "";
        // SelectableLevel.PlanetName of the moon the contract is for.
        public string contractLevel = "";

        private void Awake()
        {
            Instance = this;
        }
    }
}
