// Stand-in for the game's SelectableLevel (Assembly-CSharp): a moon, with its scrap, enemies,
// hazards and outdoor objects.
using System.Collections.Generic;
using UnityEngine;

public partial class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public int levelID;
    public string riskLevel;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public bool spawnEnemiesAndScrap = true;
    public float factorySizeMultiplier = 1f;
    // Scrap count range; the upper bound is exclusive (System.Random.Next).
    public int minScrap;
    public int maxScrap;
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public IndoorMapHazard[] indoorMapHazards = new IndoorMapHazard[0];
    public SpawnableOutsideObjectWithRarity[] spawnableOutsideObjects = new SpawnableOutsideObjectWithRarity[0];
}
