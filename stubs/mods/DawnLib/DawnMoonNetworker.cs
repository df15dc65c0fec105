// Stand-in for the DawnLib mod (not the mod itself): the networker that follows every player's
// preload of the modded moon's bundle and hands the lever back once all are done. Its RPC runs its
// body in-process for everyone. Faults included: the RPC turns the player reference back into the
// player, so an empty one (a joining game that has not received its player yet) throws; and the
// lever routine reads the moon noted here, which a game that has not noted it yet lacks
// (NullReferenceException in UnlockLever).
using System.Collections;
using System.Collections.Generic;
using Dawn.Utils;
using GameNetcodeStuff;
using Unity.Netcode;

namespace Dawn.Internal
{
    public partial class DawnMoonNetworker : NetworkBehaviour
    {
        public enum BundleState
        {
            None,
            Loading,
            Done
        }

        public Dictionary<PlayerControllerReference, BundleState> _playerStates = new Dictionary<PlayerControllerReference, BundleState>();
        // The queued modded moon, once its bundle is registered in this game.
        public NamespacedKey _currentMoonKey;
        public bool leverUnlocked;
        public string unlockedFor;

        public void PlayerSetBundleStateRpc(PlayerControllerReference reference, BundleState state)
        {
            PlayerControllerB player = reference;
            _playerStates[player] = state;
            CheckReadyAndUpdateUI();
        }

        public void CheckReadyAndUpdateUI()
        {
            foreach (BundleState state in _playerStates.Values)
                if (state != BundleState.Done) return;
            StartCoroutine(UnlockLever());
        }

        private IEnumerator UnlockLever()
        {
            yield return null;
            unlockedFor = _currentMoonKey.Key;
            leverUnlocked = true;
        }
    }
}
