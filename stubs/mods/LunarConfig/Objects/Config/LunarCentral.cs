// Stand-in for the LunarConfig mod (not the mod itself): its enemy balancing. For each enemy its
// configuration names, LunarConfig sets a new weight preset where the enemy spawns: the per-moon
// list of its configuration, plus its own interior and weather lists when it is set to inject them.
// The new presets replace DawnLib's: the interior and weather rules the enemies' mods gave them are
// lost (C.L.A.R.A no longer more frequent in the mine, Monarch under the rain again).
// Its name tables find each enemy or item by a cleaned name: when two share a name, the one read
// last takes it.
using System.Collections.Generic;
using System.Linq;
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

        // By cleaned name: the UUID of the enemy or item it names.
        public static Dictionary<string, string> enemies = new Dictionary<string, string>();
        public static Dictionary<string, string> items = new Dictionary<string, string>();

        public static string CleanString(string name) => new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

        public static string UUIDify(string key) => key.Replace(':', '_').ToLowerInvariant();

        public static void InitEnemies()
        {
            foreach (DawnEnemyInfo info in LethalContent.Enemies.Values)
            {
                enemies[CleanString(info.EnemyType.enemyName)] = UUIDify(info.Key.ToString());
                ScanNodeProperties scan = info.EnemyType.enemyPrefab != null ? info.EnemyType.enemyPrefab.GetComponentInChildren<ScanNodeProperties>() : null;
                if (scan != null) enemies[CleanString(scan.headerText)] = UUIDify(info.Key.ToString());
            }
        }

        public static void InitItems()
        {
            foreach (DawnItemInfo info in LethalContent.Items.Values)
            {
                items[CleanString(info.Item.itemName)] = UUIDify(info.Key.ToString());
                items[CleanString(info.Item.name)] = UUIDify(info.Key.ToString());
            }
        }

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
