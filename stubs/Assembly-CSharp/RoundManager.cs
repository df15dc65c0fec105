// Stand-in for the game's RoundManager (Assembly-CSharp): builds a moon's round on the host (floor,
// scrap, hazards, outdoor objects, synced props, enemies) and keeps its lists (AI nodes, lights,
// vents, spawned enemies). Only what the fixes patch or read is here.
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public partial class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;

    public SelectableLevel currentLevel;
    public int currentDungeonType = -1;
    // Read by name (ScrapBalance, SoundApiDungeonFix): its Generator gives LengthMultiplier and
    // DungeonFlow.
    public DunGen.RuntimeDungeon dungeonGenerator;
    public float mapSizeMultiplier = 1f;
    public float scrapAmountMultiplier = 1f;
    public float scrapValueMultiplier = 0.4f;
    // The entry of currentLevel.spawnableScrap drawn with rarity 100 this round (-1: none).
    public int increasedScrapSpawnRateIndex = -1;
    public GameObject mapPropsContainer;
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public GameObject[] outsideAIDryNodes = new GameObject[0];
    public GameObject[] outsideAIWaterNodes = new GameObject[0];
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public EnemyVent[] allEnemyVents = new EnemyVent[0];
    public List<Light> allPoweredLights = new List<Light>();
    public List<Animator> allPoweredLightsAnimators = new List<Animator>();
    // Where outside enemies may not appear (the ship).
    public GameObject[] spawnDenialPoints = new GameObject[0];

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
    }

    // Seeded like the round, so every draw of a map follows StartOfRound.randomMapSeed.
    private System.Random MapRandom(int salt)
    {
        int seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
        return new System.Random(seed + salt);
    }

    private bool CanSpawnOnNetwork => NetworkManager != null && NetworkManager.IsListening && IsServer;

    // Builds the interior; the dungeon itself comes from the DunGen stand-in, so the floor is
    // finished at once.
    public void GenerateNewFloor()
    {
        FinishGeneratingLevel();
    }

    public void FinishGeneratingLevel()
    {
        FinishGeneratingNewLevelClientRpc();
    }

    public void FinishGeneratingNewLevelClientRpc()
    {
        if (isActiveAndEnabled) StartCoroutine(waitForMainEntranceTeleportToSpawn());
    }

    // Waits a frame for the main entrance, then switches the interior lights on step by step.
    private IEnumerator waitForMainEntranceTeleportToSpawn()
    {
        yield return null;
        IEnumerator lights = turnOnLights(true);
        while (lights.MoveNext()) yield return lights.Current;
    }

    // One light per step. A destroyed lamp stops the routine with Unity's error, leaving the
    // remaining lamps as they were.
    private IEnumerator turnOnLights(bool turnOn)
    {
        for (int i = 0; i < allPoweredLightsAnimators.Count; i++)
        {
            Animator lamp = allPoweredLightsAnimators[i];
            // What Unity throws when a destroyed object is used.
            if (lamp == null) throw new MissingReferenceException("The object of type 'Animator' has been destroyed but you are still trying to access it.");
            lamp.SetBool("on", turnOn);
            yield return null;
        }
    }

    // Fills the outdoor AI node lists when they are empty; lists already filled are kept as they are.
    public GameObject[] GetOutsideAINodes()
    {
        if (outsideAINodes == null || outsideAINodes.Length == 0)
            outsideAINodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
        if (outsideAIDryNodes == null || outsideAIDryNodes.Length == 0)
            outsideAIDryNodes = outsideAINodes;
        if (outsideAIWaterNodes == null)
            outsideAIWaterNodes = new GameObject[0];
        return outsideAINodes;
    }

    // Host: spawns the moon's scrap. Three bounded draws use the level's and the items' upper
    // bounds, exclusive as System.Random.Next makes them: the number of items (maxScrap), the value
    // of each item (maxValue), and the value of each of the 6 extra items of the mineshaft interior
    // (currentDungeonType 4). An entry without item or model stops the spawning with an exception.
    public void SpawnScrapInLevel()
    {
        SelectableLevel level = currentLevel;
        System.Random rand = MapRandom(1);
        int count = (int)(rand.Next(level.minScrap, level.maxScrap) * scrapAmountMultiplier);
        RandomScrapSpawn[] spots = Object.FindObjectsOfType<RandomScrapSpawn>();
        var spawned = new List<NetworkObjectReference>();
        var values = new List<int>();
        for (int i = 0; i < count; i++)
        {
            Item item = PickScrap(rand, level);
            GrabbableObject g = SpawnScrap(item, spots, rand);
            g.scrapValue = (int)(rand.Next(item.minValue, item.maxValue) * scrapValueMultiplier);
            Register(g, spawned, values);
        }
        if (currentDungeonType == 4)
        {
            for (int i = 0; i < 6; i++)
            {
                Item item = PickScrap(rand, level);
                GrabbableObject g = SpawnScrap(item, spots, rand);
                g.scrapValue = (int)(rand.Next(item.minValue, item.maxValue) * scrapValueMultiplier);
                Register(g, spawned, values);
            }
        }
        if (spawned.Count > 0 && isActiveAndEnabled)
            StartCoroutine(waitForScrapToSpawnToSync(spawned.ToArray(), values.ToArray()));
    }

    // Draws an entry by rarity; the entry at increasedScrapSpawnRateIndex weighs 100.
    private Item PickScrap(System.Random rand, SelectableLevel level)
    {
        int total = 0;
        for (int i = 0; i < level.spawnableScrap.Count; i++)
            total += i == increasedScrapSpawnRateIndex ? 100 : level.spawnableScrap[i].rarity;
        int roll = total > 0 ? rand.Next(0, total) : 0;
        for (int i = 0; i < level.spawnableScrap.Count; i++)
        {
            roll -= i == increasedScrapSpawnRateIndex ? 100 : level.spawnableScrap[i].rarity;
            if (roll < 0) return level.spawnableScrap[i].spawnableItem;
        }
        return level.spawnableScrap[level.spawnableScrap.Count - 1].spawnableItem;
    }

    // Places the item on a random scrap spot. A spot with a spawnWithParent (a shelf) puts the item
    // at that furniture's position now; the item's Start stores it under the furniture.
    private GrabbableObject SpawnScrap(Item item, RandomScrapSpawn[] spots, System.Random rand)
    {
        RandomScrapSpawn spot = spots.Length > 0 ? spots[rand.Next(0, spots.Length)] : null;
        Vector3 position = spot == null ? Vector3.zero
            : (spot.spawnWithParent != null ? spot.spawnWithParent.position : spot.transform.position);
        GameObject obj = Object.Instantiate(item.spawnPrefab, position, Quaternion.identity);
        GrabbableObject g = obj.GetComponent<GrabbableObject>();
        if (spot != null) g.spawnParent = spot.spawnWithParent;
        return g;
    }

    private void Register(GrabbableObject g, List<NetworkObjectReference> spawned, List<int> values)
    {
        if (!CanSpawnOnNetwork || g.NetworkObject == null) return;
        g.NetworkObject.Spawn(false);
        spawned.Add(new NetworkObjectReference(g.NetworkObject));
        values.Add(g.scrapValue);
    }

    // Host: waits for the spawned scrap to reach every player, then sends the values.
    private IEnumerator waitForScrapToSpawnToSync(NetworkObjectReference[] spawnedScrap, int[] scrapValues)
    {
        yield return new WaitForSeconds(11f);
        SyncScrapValuesClientRpc(spawnedScrap, scrapValues);
    }

    // Every player: sets each item's value and picks its mesh and material variant.
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int i = 0; i < spawnedScrap.Length; i++)
        {
            if (!spawnedScrap[i].TryGet(out NetworkObject no))
            {
                Debug.LogError("Failed to get networkobject reference for scrap. id: " + spawnedScrap[i].NetworkObjectId);
                continue;
            }
            GrabbableObject g = no.GetComponent<GrabbableObject>();
            g.SetScrapValue(allScrapValue[i]);
            // Variant arrays are expected, possibly empty; a null array fails here.
            if (g.itemProperties.meshVariants.Length > 0)
            {
                MeshFilter filter = g.GetComponent<MeshFilter>();
                filter.sharedMesh = g.itemProperties.meshVariants[allScrapValue[i] % g.itemProperties.meshVariants.Length];
            }
            if (g.itemProperties.materialVariants.Length > 0)
            {
                MeshRenderer renderer = g.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = g.itemProperties.materialVariants[allScrapValue[i] % g.itemProperties.materialVariants.Length];
            }
        }
    }

    // Host: places the moon's indoor hazards, as many as each hazard's curve gives.
    public void SpawnMapObjects()
    {
        System.Random rand = MapRandom(2);
        foreach (IndoorMapHazard hazard in currentLevel.indoorMapHazards)
        {
            int count = (int)hazard.numberToSpawn.Evaluate((float)rand.NextDouble());
            for (int i = 0; i < count; i++)
            {
                Vector3 position = insideAINodes.Length > 0 ? insideAINodes[rand.Next(0, insideAINodes.Length)].transform.position : Vector3.zero;
                GameObject obj = Object.Instantiate(hazard.hazardType.prefabToSpawn, position, Quaternion.identity, mapPropsContainer != null ? mapPropsContainer.transform : null);
                NetworkObject no = obj.GetComponent<NetworkObject>();
                if (CanSpawnOnNetwork && no != null) no.Spawn(true);
            }
        }
    }

    // Host: places the moon's outdoor objects, then rebuilds the outdoor navigation surface.
    public void SpawnOutsideHazards()
    {
        System.Random rand = MapRandom(3);
        foreach (SpawnableOutsideObjectWithRarity entry in currentLevel.spawnableOutsideObjects)
        {
            int count = (int)entry.randomAmount.Evaluate((float)rand.NextDouble());
            for (int i = 0; i < count; i++)
            {
                Vector3 position = outsideAINodes.Length > 0 ? outsideAINodes[rand.Next(0, outsideAINodes.Length)].transform.position : Vector3.zero;
                Object.Instantiate(entry.spawnableObject.prefabToSpawn, position, Quaternion.identity, mapPropsContainer != null ? mapPropsContainer.transform : null);
            }
        }
        Unity.AI.Navigation.NavMeshSurface surface = Object.FindObjectOfType<Unity.AI.Navigation.NavMeshSurface>();
        if (surface != null) surface.BuildNavMesh();
    }

    // Host: spawns the objects placed by the interior (SpawnSyncedObject). The first one without a
    // model stops the loop with an exception, so the following ones are never placed.
    public void SpawnSyncedProps()
    {
        foreach (SpawnSyncedObject placed in Object.FindObjectsOfType<SpawnSyncedObject>())
        {
            GameObject obj = Object.Instantiate(placed.spawnPrefab, placed.transform.position, placed.transform.rotation, mapPropsContainer != null ? mapPropsContainer.transform : null);
            NetworkObject no = obj.GetComponent<NetworkObject>();
            if (CanSpawnOnNetwork && no != null) no.Spawn(true);
        }
    }

    // End of the round: items left outside the ship are removed (all of them with despawnAllItems).
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        foreach (GrabbableObject g in Object.FindObjectsOfType<GrabbableObject>())
        {
            if (!despawnAllItems && (g.isInShipRoom || g.isInElevator || g.isHeld)) continue;
            if (g.NetworkObject != null && g.NetworkObject.IsSpawned) g.NetworkObject.Despawn(true);
            else Object.Destroy(g.gameObject);
        }
    }

    // A new day: the enemies of the previous one are forgotten.
    public void ResetEnemyVariables()
    {
        SpawnedEnemies.Clear();
    }

    // Host: spawns an enemy of the given type, or of the level's enemy list at enemyNumber.
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        EnemyType type = enemyType != null ? enemyType : currentLevel.Enemies[enemyNumber].enemyType;
        GameObject obj = Object.Instantiate(type.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        NetworkObject no = obj.GetComponentInChildren<NetworkObject>();
        if (CanSpawnOnNetwork && no != null) no.Spawn(true);
        EnemyAI ai = obj.GetComponentInChildren<EnemyAI>();
        if (ai != null) SpawnedEnemies.Add(ai);
        return no != null ? new NetworkObjectReference(no) : default;
    }

    // Outside spawns: a position within 16 m of a denial point (the ship) is swapped for the first
    // spawn point clear of them all. Whether the spot is on the navmesh is not checked.
    public Vector3 PositionWithDenialPointsChecked(Vector3 spawnPosition, GameObject[] spawnPoints, EnemyType enemyType)
    {
        if (!NearDenialPoint(spawnPosition)) return spawnPosition;
        foreach (GameObject point in spawnPoints)
            if (!NearDenialPoint(point.transform.position)) return point.transform.position;
        return spawnPosition;
    }

    private bool NearDenialPoint(Vector3 position)
    {
        foreach (GameObject denial in spawnDenialPoints)
            if (Vector3.Distance(position, denial.transform.position) < 16f) return true;
        return false;
    }

    // Navigation area mask an enemy may walk on; no size limit is modelled, so every area given.
    public int GetLayermaskForEnemySizeLimit(EnemyType enemyType, bool outside = false, int baseMask = -1)
    {
        return baseMask;
    }

    // Plays one clip drawn among the first maxIndex clips (exclusive) and returns its index.
    public static int PlayRandomClip(AudioSource audioSource, AudioClip[] clipsArray, float oneShotVolume = 1f, int maxIndex = 1000)
    {
        int index = Random.Range(0, Mathf.Min(maxIndex, clipsArray.Length));
        audioSource.PlayOneShot(clipsArray[index], oneShotVolume);
        return index;
    }
}
