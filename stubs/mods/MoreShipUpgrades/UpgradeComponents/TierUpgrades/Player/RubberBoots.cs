// Stand-in for the Lategame Upgrades mod (not the mod itself): the Rubber Boots upgrade. Once
// bought, the hindrance of quicksand and water is halved and they no longer count as a hindrance.
namespace MoreShipUpgrades.UpgradeComponents.TierUpgrades.Player
{
    public class RubberBoots
    {
        public static bool Active;
        public const float Reduction = 0.5f;

        // The hindrance read from a quicksand or water trigger.
        public static float ReduceMovementHinderance(float defaultValue) => Active ? defaultValue * (1f - Reduction) : defaultValue;

        // The change of the player's hindrance counter.
        public static int ClearMovementHinderance(int defaultValue) => Active ? 0 : defaultValue;
    }
}
