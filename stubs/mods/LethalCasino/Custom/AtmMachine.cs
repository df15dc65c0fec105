// Stand-in for the LethalCasino mod (not the mod itself): the ATM turns part of a scrap item's
// value into chips (the server takes the value from the item). It refuses to convert an item's
// whole value ("Scrap is already worth ..."), so an item can never be turned into chips entirely.
using Unity.Netcode;
using UnityEngine;

namespace LethalCasino.Custom
{
    public partial class AtmMachine : NetworkBehaviour
    {
        // Chips given out by this ATM.
        public int chipsBought;

        public void BuyChipsServerRpc(NetworkObjectReference scrapRef, int value)
        {
            if (!scrapRef.TryGet(out NetworkObject scrapObject))
                return;
            GrabbableObject scrap = scrapObject.GetComponent<GrabbableObject>();
            bool wholeValue = scrap.scrapValue == value;
            if (wholeValue)
            {
                Debug.Log("Scrap is already worth ■" + value + ", nothing to convert");
                return;
            }
            scrap.scrapValue -= value;
            chipsBought += value;
        }
    }
}
