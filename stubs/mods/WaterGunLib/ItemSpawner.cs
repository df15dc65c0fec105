// Stand-in for the WaterGunLib mod (not the mod itself): the furniture's loot spawner (Haunted
// Hotel). Its price RPC sets the loot's value on every client outside the game's own scrap sync,
// so Buttery Fixes' scrap tracker never hears of it (the fault).
using Unity.Netcode;

namespace WaterGunLib
{
    public class ItemSpawner : NetworkBehaviour
    {
        public void SetItemPriceRpc(NetworkBehaviourReference item, int price)
        {
            if (item.TryGet(out GrabbableObject loot))
            {
                loot.scrapValue = price;
            }
        }
    }
}
