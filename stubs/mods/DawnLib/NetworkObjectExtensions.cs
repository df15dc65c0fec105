// Stand-in for the DawnLib mod (not the mod itself): OnSpawn runs an action once a NetworkObject is
// spawned, waiting in a coroutine started on the object itself. Fault included: on an inactive
// object (furniture stored away) the coroutine cannot start ("Coroutine couldn't be started"), and
// the action (applying the object's DawnLib data) never runs.
using System;
using System.Collections;
using Unity.Netcode;

namespace Dawn.Utils
{
    public static partial class NetworkObjectExtensions
    {
        public static void OnSpawn(this NetworkObject networkObject, Action action)
        {
            networkObject.StartCoroutine(RunActionAfterSpawned(networkObject, action));
        }

        public static IEnumerator RunActionAfterSpawned(NetworkObject networkObject, Action action)
        {
            while (!networkObject.IsSpawned) yield return null;
            action();
        }
    }
}
