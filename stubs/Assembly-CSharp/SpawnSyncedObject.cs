// Stand-in for the game's SpawnSyncedObject (Assembly-CSharp): a point of the interior where the
// host spawns a network prefab (RoundManager.SpawnSyncedProps).
using UnityEngine;

public partial class SpawnSyncedObject : MonoBehaviour
{
    public GameObject spawnPrefab;
}
