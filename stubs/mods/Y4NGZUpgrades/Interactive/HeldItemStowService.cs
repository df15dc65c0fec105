// Stand-in for the Y4NGZUpgrades mod (not the mod itself): Heldstow, the held weapon put on the
// back during an animation. It runs on each client for each player; when a player throws or places
// the weapon right after, his RPC finds it still stowed here ("… currentlyHeldObjectServer which
// is null").
using System.Collections.Generic;
using GameNetcodeStuff;

namespace Y4NGZUpgrades.Interactive
{
    public static partial class HeldItemStowService
    {
        public partial class StowEntry
        {
            public GrabbableObject Item;
        }

        public static readonly Dictionary<PlayerControllerB, StowEntry> Entries = new Dictionary<PlayerControllerB, StowEntry>();

        // At the start of the player's animation: the held item goes on his back.
        public static void Stow(PlayerControllerB player)
        {
            GrabbableObject item = player.currentlyHeldObjectServer;
            if (item == null) return;
            Entries[player] = new StowEntry { Item = item };
            player.currentlyHeldObjectServer = null;
        }

        // At the end of the animation; restore puts the item back in the player's hand.
        public static void Finish(PlayerControllerB player, StowEntry entry, bool restore)
        {
            Entries.Remove(player);
            if (restore) player.currentlyHeldObjectServer = entry.Item;
        }
    }
}
