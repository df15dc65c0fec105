// Stand-in for the FairAI mod (not the mod itself): its own quicksand and water code, in place of
// the game's. A player entering counts one more hindrance and is slowed by the trigger's
// hindrance; leaving counts one fewer. Lategame Upgrades' Rubber Boots are not applied here.
using GameNetcodeStuff;

namespace FairAI.Patches
{
    public static class QuickSandPatch
    {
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

        // Water (the local player stops sinking when he leaves it).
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
