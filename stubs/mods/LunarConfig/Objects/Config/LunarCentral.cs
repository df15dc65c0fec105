// Stand-in for the LunarConfig mod (not the mod itself): its enemy balancing. For each enemy its
// configuration names, LunarConfig sets a new weight preset where the enemy spawns: the per-moon
// list of its configuration, plus its own interior and weather lists when it is set to inject them.
// The new presets replace DawnLib's: the interior and weather rules the enemies' mods gave them are
// lost (C.L.A.R.A no longer more frequent in the mine, Monarch under the rain again).
using System.Collections.Generic;
using Dawn;
using Dusk.Weights;

namespace LunarConfig.Objects.Config
{
    public static class LunarCentral
    {
        public static bool enemyWeightsInitialized;
        public static bool configureDungeonInjection;
        public static bool configureWeatherInjection;

        // By enemy name: weight per moon, bonus per interior, percent per weather.
        public static Dictionary<string, Dictionary<string, int>> enemyMoonWeights = new Dictionary<string, Dictionary<string, int>>();
        public static Dictionary<string, Dictionary<string, int>> enemyDungeonWeights = new Dictionary<string, Dictionary<string, int>>();
        public static Dictionary<string, Dictionary<LevelWeatherType, int>> enemyWeatherWeights = new Dictionary<string, Dictionary<LevelWeatherType, int>>();

        public static void InitEnemyWeights()
        {
            if (enemyWeightsInitialized) return;
            foreach (DawnEnemyInfo info in LethalContent.Enemies.Values)
            {
                if (info.EnemyType == null || !enemyMoonWeights.TryGetValue(info.EnemyType.enemyName, out Dictionary<string, int> moons)) continue;
                foreach (DawnEnemyLocationInfo location in new[] { info.Inside, info.Outside, info.Daytime })
                {
                    if (location == null) continue;
                    var preset = new SpawnWeightsPreset();
                    foreach (KeyValuePair<string, int> moon in moons) preset.AddRule(new MoonRule(moon.Key, moon.Value));
                    if (configureDungeonInjection && enemyDungeonWeights.TryGetValue(info.EnemyType.enemyName, out Dictionary<string, int> interiors))
                        foreach (KeyValuePair<string, int> interior in interiors) preset.AddRule(new InteriorRule(interior.Key, interior.Value));
                    if (configureWeatherInjection && enemyWeatherWeights.TryGetValue(info.EnemyType.enemyName, out Dictionary<LevelWeatherType, int> weathers))
                        foreach (KeyValuePair<LevelWeatherType, int> weather in weathers) preset.AddRule(new WeatherRule(weather.Key, weather.Value));
                    location.Weights = new WeightTable(new SimpleWeightContextualProvider(preset));
                }
            }
            enemyWeightsInitialized = true;
        }
    }
}
