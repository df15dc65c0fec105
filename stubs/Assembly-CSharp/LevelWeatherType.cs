// Stand-in for the game's LevelWeatherType (Assembly-CSharp): a moon's weather.
public enum LevelWeatherType
{
    None = -1,
    DustClouds,
    Rainy,
    Stormy,
    Foggy,
    Flooded,
    Eclipsed
}
