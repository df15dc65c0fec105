// Stand-in for the Celestial Tint mod (not the mod itself): the loader that places its planets in
// the orbit view, each under the ship's Planets object and lit by a sun of its own, a directional
// light that casts soft shadows like the ship's sun does (the engine allows one such sun).
using UnityEngine;

public static class CelestialTintLoader
{
    public static GameObject PlacePlanet(Transform planets, string moon)
    {
        var planet = new GameObject(moon);
        planet.transform.SetParent(planets, false);
        var sun = new GameObject(moon + " Sun");
        sun.transform.SetParent(planet.transform, false);
        Light light = sun.AddComponent<Light>();
        light.type = LightType.Directional;
        light.shadows = LightShadows.Soft;
        return planet;
    }
}
