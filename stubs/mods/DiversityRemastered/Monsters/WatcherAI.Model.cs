// Stand-in for the Diversity Remastered mod (not the mod itself): the Watcher as the mod ships it,
// the creature's NetworkObject and script, and in its hand a second NetworkObject that no network
// script uses (Netcode: "nested NetworkObjects" when it spawns).
using Unity.Netcode;
using UnityEngine;

namespace DiversityRemastered.Monsters
{
    public partial class WatcherAI
    {
        public static GameObject Model(string name)
        {
            var watcher = new GameObject(name);
            watcher.AddComponent<NetworkObject>();
            watcher.AddComponent<WatcherAI>();
            var hand = new GameObject("Hand");
            hand.transform.SetParent(watcher.transform, false);
            hand.AddComponent<NetworkObject>();
            return watcher;
        }
    }
}
