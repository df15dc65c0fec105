// Stand-in for the PremiumScraps mod (not the mod itself): the legendary stick. Dropping it ends
// its holder's "activating" state; on another client, when the holder already left, playerHeldBy is
// null and the drop throws.
namespace PremiumScraps.CustomEffects
{
    public partial class LegendaryStick : GrabbableObject
    {
        public override void DiscardItem()
        {
            playerHeldBy.activatingItem = false;
            base.DiscardItem();
        }
    }
}
