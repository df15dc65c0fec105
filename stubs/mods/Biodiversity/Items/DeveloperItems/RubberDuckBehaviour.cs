// Stand-in for the Biodiversity mod (not the mod itself): the rubber duck, whose colour (variant)
// the host picks and shares in a network variable. Loading the saved colour writes that variable on
// every peer the game loads the ship's items on, a joining client included, where Netcode refuses a
// client's write to a variable only the server may write. The Netcode stand-in does not model write
// permissions, so the duck raises Netcode's error itself.
using System;
using Unity.Netcode;

namespace Biodiversity.Items.DeveloperItems
{
    public partial class RubberDuckBehaviour : GrabbableObject
    {
        public NetworkVariable<int> _variantIndex = new NetworkVariable<int>();

        public override int GetItemDataToSave()
        {
            return _variantIndex.Value;
        }

        public override void LoadItemSaveData(int saveData)
        {
            base.LoadItemSaveData(saveData);
            if (IsClient && !IsServer)
                throw new InvalidOperationException("Client is not allowed to write to this NetworkVariable (_variantIndex).");
            _variantIndex.Value = saveData;
        }
    }
}
