// Stand-in for the SmilingCritters mod (not the mod itself): built with the old Netcode, its
// creature's RPC handler goes into NetworkManager's static table when the mod loads, a table the
// current Netcode never reads (FAULT: the RPC is received but never handled).
using BepInEx;
using Unity.Netcode;

namespace SmilingCritters
{
    [BepInPlugin("SmilingCritters", "SmilingCritters", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            CritterAI.InitializeRPCS_CritterAI();
        }
    }

    public class CritterAI : NetworkBehaviour
    {
        public const uint SyncRpcId = 1213489270u;
        public int synced;

        internal static void InitializeRPCS_CritterAI()
        {
            NetworkManager.__rpc_func_table[SyncRpcId] = new NetworkManager.RpcReceiveHandler(__rpc_handler_SyncRpc);
        }

        private static void __rpc_handler_SyncRpc(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            ((CritterAI)target).synced++;
        }
    }
}
