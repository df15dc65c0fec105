// Stand-in for the WeatherTweaks mod (not the mod itself): its plugin, its progressing weathers (a
// registered weather of its own type that shows, at first, the effects of another weather), and
// the effect a player receives from the host for a progressing weather. The effect looks up the
// progressing weather of the level's current local weather with First(): once the local weather has
// already changed, there is none, and it throws "Sequence contains no matching element".
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using WeatherRegistry;

namespace WeatherTweaks
{
    [BepInPlugin("WeatherTweaks", "WeatherTweaks", "1.0.0")]
    [BepInDependency("mrov.WeatherRegistry")]
    public class WeatherTweaksPlugin : BaseUnityPlugin
    {
    }

    public static class Variables
    {
        public static List<Definitions.ProgressingWeatherType> ProgressingWeathers = new List<Definitions.ProgressingWeatherType>();
    }
}

namespace WeatherTweaks.Definitions
{
    public class ProgressingWeatherType : Weather
    {
        // The weather whose effects the progression shows.
        public Weather Weather { get; }

        public ProgressingWeatherType(string name, LevelWeatherType type, Weather shown)
            : base(name, type, new WeatherTweaksEffect())
        {
            Weather = shown;
        }
    }

    public class WeatherTweaksEffect : ImprovedWeatherEffect
    {
        public void EnableProgressingEffect()
        {
            LevelWeatherType local = StartOfRound.Instance.currentLevel.currentWeather;
            ProgressingWeatherType progressing = Variables.ProgressingWeathers.First(p => p.VanillaWeatherType == local);
            WeatherEffectController.SetWeatherEffects(new[] { progressing.Weather });
        }
    }
}
