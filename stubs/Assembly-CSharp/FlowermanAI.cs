// Stand-in for the game's FlowermanAI (Assembly-CSharp): the Bracken and its anger RPC.
using UnityEngine;

public partial class FlowermanAI : EnemyAI
{
    public float angerMeter;

    // Only the Bracken's owner may send this RPC.
    public void EnterAngerModeServerRpc(float angerTime)
    {
        if (!IsOwner)
        {
            Debug.LogError("Only the owner can invoke a ServerRpc that requires ownership!");
            return;
        }
        angerMeter = angerTime;
    }
}
