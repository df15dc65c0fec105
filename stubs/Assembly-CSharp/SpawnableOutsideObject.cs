// Stand-in for the game's SpawnableOutsideObject (Assembly-CSharp): an outdoor object of a moon.
using UnityEngine;

public partial class SpawnableOutsideObject : ScriptableObject
{
    public GameObject prefabToSpawn;
}
