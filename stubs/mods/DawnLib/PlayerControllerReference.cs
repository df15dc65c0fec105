// Stand-in for the DawnLib mod (not the mod itself): a network-safe reference to a player, turned
// back into the player by an implicit conversion. Fault included: the empty reference (default, "no
// player", which CodeRebirth passes for a SnailCat spawned without owner) throws on that conversion
// instead of giving null.
using System;
using GameNetcodeStuff;
using Unity.Netcode;

namespace Dawn.Utils
{
    public partial struct PlayerControllerReference : IEquatable<PlayerControllerReference>
    {
        private NetworkObjectReference _reference;

        public PlayerControllerReference(PlayerControllerB player)
        {
            // Null or unspawned players throw (Netcode's own checks).
            _reference = new NetworkObjectReference(player != null ? player.NetworkObject : null);
        }

        public bool Equals(PlayerControllerReference other) => _reference.Equals(other._reference);
        public override bool Equals(object obj) => obj is PlayerControllerReference other && Equals(other);
        public override int GetHashCode() => _reference.GetHashCode();

        public static implicit operator PlayerControllerReference(PlayerControllerB player) => new PlayerControllerReference(player);

        public static implicit operator PlayerControllerB(PlayerControllerReference reference)
        {
            if (!reference._reference.TryGet(out NetworkObject networkObject))
                throw new InvalidOperationException("PlayerControllerReference: no spawned NetworkObject " + reference._reference.NetworkObjectId + ".");
            return networkObject.GetComponent<PlayerControllerB>();
        }
    }
}
