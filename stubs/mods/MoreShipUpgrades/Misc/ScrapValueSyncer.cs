// Stand-in for the Lategame Upgrades mod (not the mod itself): the component that sets the price
// of monster samples and contract items outside the game's own sync, so Buttery Fixes' scrap
// tracker never hears of them (the fault).
using UnityEngine;

namespace MoreShipUpgrades.Misc
{
    public class ScrapValueSyncer : MonoBehaviour
    {
        public void SetScrapValue(int value)
        {
            GetComponent<GrabbableObject>().scrapValue = value;
        }
    }
}
