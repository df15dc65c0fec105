// Stand-in for the LethalError mod (not the mod itself): when the host refuses a player whose
// network prefabs differ, it waits a moment, then sends the player the host's prefab names so that
// the player sees the differences, and disconnects them. The names are read straight from each
// entry's Prefab: an entry without its object (a hash override) throws, the routine dies, and the
// refused player is left waiting for the connection timeout (about 8 minutes).
using System.Collections;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace LethalError
{
    public static partial class Patches
    {
        // The list last sent to a refused player.
        public static string sentDiff;

        // The mod's other members, not modelled: they only keep DelayedDisconnect the class's 15th
        // member, as in the mod, since the compiler names its lambda after that position
        // (<DelayedDisconnect>b__14_0, the name the fix looks up).
        private static int _other1, _other2, _other3, _other4, _other5, _other6, _other7, _other8, _other9, _other10, _other11, _other12, _other13;

        public static IEnumerator DelayedDisconnect(ulong clientId)
        {
            yield return new WaitForSeconds(0.5f);
            sentDiff = string.Join(", ", NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab.name));
            NetworkManager.Singleton.DisconnectClient(clientId, "Mods différents de l'hôte : " + sentDiff);
        }
    }
}
