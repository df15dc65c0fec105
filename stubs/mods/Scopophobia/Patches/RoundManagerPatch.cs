// Stand-in for the Scopophobia mod (not the mod itself): its per-moon Shy Guy setup at level load.
// The Shy Guy's spawn data ("EnemyData") exists only for moons where enemies spawn; on a moon
// without enemies (Gordion, Galetry) the lookup gives null and the mod logs "EnemyData is null".
namespace Scopophobia.Patches
{
    public static class RoundManagerPatch
    {
        internal sealed class EnemyData
        {
            public int Rarity;
        }

        public static void SetupShyGuyForLevel(SelectableLevel level)
        {
            EnemyData data = EnemyDataFor(level);
            if (data == null)
            {
                ScopophobiaPlugin.Log.LogError("EnemyData is null");
                return;
            }
            ScopophobiaPlugin.Log.LogInfo("Shy Guy spawn data applied for " + level.PlanetName + " (rarity " + data.Rarity + ")");
        }

        // Prepared only for moons that spawn enemies.
        private static EnemyData EnemyDataFor(SelectableLevel level)
        {
            if (!level.spawnEnemiesAndScrap || level.Enemies.Count + level.OutsideEnemies.Count + level.DaytimeEnemies.Count == 0)
            {
                return null;
            }
            return new EnemyData { Rarity = 20 };
        }
    }
}
