// Stand-in for the DawnLib mod (not the mod itself): an enemy's spawn weights where it spawns
// (inside, outside, in daytime), as DawnLib keeps them: a table of providers, the simple one
// answering from a preset of rules (Dusk). A moon rule gives the weight on its moon; an interior
// rule adds to it in its interior; a weather rule scales it, in percent, under its weather.
using System.Collections.Generic;

namespace Dawn
{
    public partial class DawnEnemyInfo
    {
        public DawnEnemyLocationInfo Inside { get; set; }
        public DawnEnemyLocationInfo Outside { get; set; }
        public DawnEnemyLocationInfo Daytime { get; set; }
    }

    public class DawnEnemyLocationInfo
    {
        public WeightTable Weights { get; set; }

        public DawnEnemyLocationInfo(WeightTable weights) { Weights = weights; }
    }

    public class WeightTable
    {
        private readonly List<SimpleWeightContextualProvider> _providers;

        public WeightTable(params SimpleWeightContextualProvider[] providers) { _providers = new List<SimpleWeightContextualProvider>(providers); }

        // The providers' weights added up.
        public int GetWeight(string moon, string interior, LevelWeatherType weather)
        {
            int total = 0;
            foreach (SimpleWeightContextualProvider p in _providers) total += p.GetWeight(moon, interior, weather);
            return total;
        }
    }

    public class SimpleWeightContextualProvider
    {
        private readonly Dusk.Weights.SpawnWeightsPreset _preset;

        public SimpleWeightContextualProvider(Dusk.Weights.SpawnWeightsPreset preset) { _preset = preset; }

        public int GetWeight(string moon, string interior, LevelWeatherType weather) => _preset.GetWeight(moon, interior, weather);
    }
}

namespace Dusk.Weights
{
    public abstract class WeightRule
    {
        public string Key { get; }
        public int Value { get; }

        protected WeightRule(string key, int value) { Key = key; Value = value; }
    }

    public class MoonRule : WeightRule { public MoonRule(string moon, int weight) : base(moon, weight) { } }

    public class InteriorRule : WeightRule { public InteriorRule(string interior, int bonus) : base(interior, bonus) { } }

    public class WeatherRule : WeightRule { public WeatherRule(LevelWeatherType weather, int percent) : base(weather.ToString(), percent) { } }

    public class SpawnWeightsPreset
    {
        private readonly List<WeightRule> _rules = new List<WeightRule>();

        public IEnumerable<WeightRule> Rules => _rules;

        public void AddRule(WeightRule rule) => _rules.Add(rule);

        // The moon rule of the moon gives the base (0 without one), then the interior rules of the
        // interior add to it and the weather rules of the weather scale it.
        public int GetWeight(string moon, string interior, LevelWeatherType weather)
        {
            int weight = 0;
            foreach (WeightRule r in _rules) if (r is MoonRule && r.Key == moon) weight = r.Value;
            foreach (WeightRule r in _rules) if (r is InteriorRule && r.Key == interior) weight += r.Value;
            foreach (WeightRule r in _rules) if (r is WeatherRule && r.Key == weather.ToString()) weight = weight * r.Value / 100;
            return weight;
        }
    }
}
