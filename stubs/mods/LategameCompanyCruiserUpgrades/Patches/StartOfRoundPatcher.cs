// Stand-in for the Lategame Company Cruiser Upgrades mod (not the mod itself): when a player joins,
// the mod rebuilds Lategame Upgrades' upgrade list so that its Cruiser upgrades are in it. It goes
// through LguStore.Instance without checking it: on the joining game LguStore does not exist yet
// (NullReferenceException).
using MoreShipUpgrades.Managers;

namespace LategameCompanyCruiserUpgrades.Patches
{
    public static class StartOfRoundPatcher
    {
        public static void RebuildLguUpgrades()
        {
            LguStore.Instance.RebuildUpgrades();
        }
    }
}
