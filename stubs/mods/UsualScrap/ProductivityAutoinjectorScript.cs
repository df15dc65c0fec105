// Stand-in for the UsualScrap mod (not the mod itself): the autoinjector, saved as used up or not.
// Loading the saved state sends it to the server through a ServerRpc that only the owner may call:
// on a player joining with an autoinjector in the ship, Netcode refuses it.
using Unity.Netcode;
using UnityEngine;

namespace UsualScrap.Behaviors
{
    public partial class ProductivityAutoinjectorScript : GrabbableObject
    {
        public bool usedUp;

        public override int GetItemDataToSave()
        {
            return usedUp ? 1 : 0;
        }

        public override void LoadItemSaveData(int saveData)
        {
            base.LoadItemSaveData(saveData);
            SetUsedUpServerRpc(saveData == 1);
        }

        [ServerRpc(RequireOwnership = true)]
        public void SetUsedUpServerRpc(bool used)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            if (__rpc_exec_stage != __RpcExecStage.Server && (nm.IsClient || nm.IsHost) && OwnerClientId != nm.LocalClientId)
            {
                Debug.LogError("Only the owner can invoke a ServerRpc that requires ownership!");
                return;
            }
            usedUp = used;
        }
    }
}
