// Stand-in for the WesleysInteriorTools mod (not the mod itself): a puzzle whose buttons are drawn
// by a ServerRpc that every peer calls when the puzzle starts; the host owns it, so on a client
// Netcode refuses the call ("Only the owner can invoke a ServerRpc that requires ownership!").
using Unity.Netcode;
using UnityEngine;

namespace WesleysInteriorTools.Features
{
    public partial class CrossButtonPuzzleController : NetworkBehaviour
    {
        public int buttonCount = 4;
        public int[] buttonOrder = new int[0];

        [ServerRpc(RequireOwnership = true)]
        public void InitialiseButtonsServerRpc()
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            if (__rpc_exec_stage != __RpcExecStage.Server && (nm.IsClient || nm.IsHost) && OwnerClientId != nm.LocalClientId)
            {
                Debug.LogError("Only the owner can invoke a ServerRpc that requires ownership!");
                return;
            }
            // The buttons in a random order (Fisher-Yates shuffle).
            int[] order = new int[buttonCount];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            for (int i = order.Length - 1; i > 0; i--)
            {
                int j = Random.Range(0, i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }
            buttonOrder = order;
        }
    }
}
