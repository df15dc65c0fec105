// Stand-in for the FairAI mod (not the mod itself): its turret code (global namespace). A turret
// with no target is told "no target" by the host every frame, each time as a network message to
// every player, even when it was already idle.
using FairAI;
using Unity.Collections;
using Unity.Netcode;

public static class TurretAIPatch
{
    public const string ClearMessage = "FairAI_ClearTarget";

    public static void ClearTarget(Turret turret, FAIR_AI ai)
    {
        turret.targetPlayerWithRotation = null;
        turret.targetTransform = null;
        if (ai != null) ai.targetWithRotation = null;
        NetworkManager manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsServer) return;
        var writer = new FastBufferWriter(sizeof(ulong), Allocator.Temp);
        using (writer)
        {
            writer.WriteValueSafe(turret.NetworkObjectId);
            manager.CustomMessagingManager.SendNamedMessageToAll(ClearMessage, writer);
        }
    }

    public static void SetCurrentTarget(Turret turret, FAIR_AI ai, EnemyAI target)
    {
        if (ai != null) ai.targetWithRotation = target;
        turret.targetTransform = target != null ? target.transform : null;
    }
}
