// Stand-in for the Lategame Upgrades mod (not the mod itself): ContractObject, on the root of each
// contract object (bomb, pentagram, nest, computer, Scavenger...). At landing the host spawns the
// objects of every contract kind; each one that is not the contract in progress on this moon
// despawns and destroys itself as soon as it is spawned, after its spawn has gone out to the
// clients.
using MoreShipUpgrades.Managers;
using Unity.Netcode;

namespace MoreShipUpgrades.UpgradeComponents.Contracts
{
    public class ContractObject : NetworkBehaviour
    {
        public string contractType;

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            if (!IsServer) return;
            ContractManager manager = ContractManager.Instance;
            string here = StartOfRound.Instance.currentLevel.PlanetName;
            if (manager == null || manager.contractType != contractType || manager.contractLevel != here)
            {
                NetworkObject.Despawn(true);
            }
        }
    }
}
