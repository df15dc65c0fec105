// Stand-in for the WesleysInteriorTools mod (not the mod itself): a codepad whose code is drawn by
// a ServerRpc that every peer calls when the codepad starts; the host owns it, so on a client
// Netcode refuses the call ("Only the owner can invoke a ServerRpc that requires ownership!").
using Unity.Netcode;
using UnityEngine;

namespace WesleysInteriorTools.Features
{
    public partial class CodepadController : NetworkBehaviour
    {
        public int code = -1;

        [ServerRpc(RequireOwnership = true)]
        public void GetCodeServerRpc(int digits)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            if (__rpc_exec_stage != __RpcExecStage.Server && (nm.IsClient || nm.IsHost) && OwnerClientId != nm.LocalClientId)
            {
                Debug.LogError("Only the owner can invoke a ServerRpc that requires ownership!");
                return;
            }
            code = digits == 4 ? 1234 : 0;
        }
    }
}
