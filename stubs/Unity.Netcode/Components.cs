// Stand-in for Unity Netcode for GameObjects: the components of Unity.Netcode.Components that the
// code looks up by name (NetworkTransform, NetworkAnimator).
using UnityEngine;

namespace Unity.Netcode.Components
{
    // Synchronizes a transform. Server authoritative unless a subclass says otherwise: then only the
    // server may commit a new state.
    public class NetworkTransform : NetworkBehaviour
    {
        public bool InLocalSpace;
        public Vector3 CommittedPosition { get; private set; }
        public Quaternion CommittedRotation { get; private set; }
        public double CommittedTime { get; private set; }

        protected virtual bool OnIsServerAuthoritative() => true;

        public void TryCommitTransformToServer(Transform transformToCommit, double dirtyTime)
        {
            if (OnIsServerAuthoritative() && !IsServer)
            {
                NetworkLog.LogError("Server authoritative NetworkTransform can only be updated by the server!");
                return;
            }
            if (!OnIsServerAuthoritative() && !IsServer && !IsOwner)
            {
                NetworkLog.LogError("Owner authoritative NetworkTransform can only be updated by the owner!");
                return;
            }
            CommittedPosition = InLocalSpace ? transformToCommit.localPosition : transformToCommit.position;
            CommittedRotation = InLocalSpace ? transformToCommit.localRotation : transformToCommit.rotation;
            CommittedTime = dirtyTime;
        }
    }

    // Synchronizes an Animator's parameters and triggers.
    public class NetworkAnimator : NetworkBehaviour
    {
    }
}
