// Stand-in for the WeatherRegistry mod (not the mod itself): its plugin, a registered weather (the
// game's weather type it stands for and its effect), a weather's effect, and the controller that
// shows the effects of the weathers in force.
using BepInEx;

namespace WeatherRegistry
{
    [BepInPlugin("mrov.WeatherRegistry", "WeatherRegistry", "1.0.0")]
    public class WeatherRegistryPlugin : BaseUnityPlugin
    {
    }

    public class ImprovedWeatherEffect
    {
        public LevelWeatherType LevelWeatherType { get; set; }
        public bool EffectEnabled { get; set; }
    }

    public class Weather
    {
        public string Name { get; }
        public LevelWeatherType VanillaWeatherType { get; }
        public ImprovedWeatherEffect Effect { get; }

        public Weather(string name, LevelWeatherType type, ImprovedWeatherEffect effect)
        {
            Name = name;
            VanillaWeatherType = type;
            Effect = effect;
            effect.LevelWeatherType = type;
        }
    }

    public static class WeatherEffectController
    {
        private static Weather[] _shown = new Weather[0];

        // The effects of the weathers given are turned on, those shown before turned off.
        public static void SetWeatherEffects(Weather[] weathers)
        {
            foreach (Weather w in _shown) w.Effect.EffectEnabled = false;
            foreach (Weather w in weathers) w.Effect.EffectEnabled = true;
            _shown = weathers;
        }
    }
}
