// Stand-in for the Lategame Company Cruiser Upgrades mod (not the mod itself): the Turbo Tank
// upgrade adds its extra turbos to the Cruiser's maximum (int: turbo count, float: gauge divisor).
namespace LategameCompanyCruiserUpgrades.Upgrades.TierUpgrades
{
    public static class TurboTank
    {
        // Extra turbos of the level bought (none by default).
        public static int additionalTurbos;

        public static int GetAdditionalTurboCapacity(int max) => max + additionalTurbos;
        public static float GetAdditionalTurboCapacity(float max) => max + additionalTurbos;
    }
}
