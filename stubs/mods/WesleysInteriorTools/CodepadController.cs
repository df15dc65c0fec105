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
            // One random digit after another, the first never 0 so the code has `digits` digits.
            code = Random.Range(1, 10);
            for (int i = 1; i < digits; i++) code = code * 10 + Random.Range(0, 10);
        }
    }
}
