// Stand-in for the FairAI mod (not the mod itself): its own quicksand and water code, in place of
// the game's (its prefixes on QuicksandTrigger, applied by its plugin, skip the game's code). A
// player entering counts one more hindrance and is slowed by the trigger's hindrance; leaving counts
// one fewer. Lategame Upgrades' Rubber Boots are not applied here.
using GameNetcodeStuff;
using UnityEngine;

namespace FairAI.Patches
{
    public static class QuickSandPatch
    {
        public static bool OnTriggerEnterPrefix(QuicksandTrigger __instance, Collider other)
        {
            PlayerControllerB player = other.GetComponent<PlayerControllerB>();
            if (player == null) return true;
            if (__instance.isWater) StopSinkingLocalPlayerPatch(__instance, player, true);
            else QuicksandEventsForPlayer(__instance, player, true);
            return false;
        }

        public static bool OnExitPrefix(QuicksandTrigger __instance, Collider other)
        {
            PlayerControllerB player = other.GetComponent<PlayerControllerB>();
            if (player == null) return true;
            if (__instance.isWater) StopSinkingLocalPlayerPatch(__instance, player, false);
            else QuicksandEventsForPlayer(__instance, player, false);
            return false;
        }

        // Quicksand.
        public static void QuicksandEventsForPlayer(QuicksandTrigger quicksand, PlayerControllerB player, bool entering)
        {
            if (entering)
            {
                player.isMovementHindered = player.isMovementHindered + 1;
                player.hinderedMultiplier = quicksand.movementHinderance;
            }
            else
            {
                player.isMovementHindered = player.isMovementHindered - 1;
                player.hinderedMultiplier = 1f;
            }
        }

        // Water (the local player stops sinking when he leaves it). Its own copy of the body: a fix
        // rewrites the code of each of the two methods.
        public static void StopSinkingLocalPlayerPatch(QuicksandTrigger quicksand, PlayerControllerB player, bool entering)
        {
            if (entering)
            {
                player.isMovementHindered = player.isMovementHindered + 1;
                player.hinderedMultiplier = quicksand.movementHinderance;
            }
            else
            {
                player.isMovementHindered = player.isMovementHindered - 1;
                player.hinderedMultiplier = 1f;
            }
        }
    }
}
