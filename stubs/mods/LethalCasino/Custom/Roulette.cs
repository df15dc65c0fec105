// Stand-in for the LethalCasino mod (not the mod itself): the roulette table. When the local
// player bets an item, the bet is kept by item and shown on the HUD over a dark background
// (HUDManager.loadingDarkenScreen). The mod was built against a game that still had that field:
// in v81 the runtime cannot bind it (MissingFieldException on every bet).
using System;
using System.Collections.Generic;
using Unity.Netcode;

namespace LethalCasino.Custom
{
    public partial class Roulette : NetworkBehaviour
    {
        public Dictionary<GrabbableObject, string> localPlayerBetStrategies = new Dictionary<GrabbableObject, string>();

        public void PlaceBetClientRpc(NetworkObjectReference scrapRef, string betStrategy)
        {
            if (!scrapRef.TryGet(out NetworkObject scrapObject))
                return;
            localPlayerBetStrategies[scrapObject.GetComponent<GrabbableObject>()] = betStrategy;
            UpdateLocalPlayerBetHUD();
        }

        public void UpdateLocalPlayerBetHUD()
        {
            // What the runtime does with the mod's ldfld HUDManager::loadingDarkenScreen.
            if (typeof(HUDManager).GetField("loadingDarkenScreen") == null)
                throw new MissingFieldException("HUDManager", "loadingDarkenScreen");
            HUDManager.Instance.loadingText.enabled = true;
        }
    }
}
