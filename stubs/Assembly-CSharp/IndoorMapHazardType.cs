// Stand-in for the game's IndoorMapHazardType (Assembly-CSharp): a kind of indoor trap and its
// prefab.
using UnityEngine;

public partial class IndoorMapHazardType : ScriptableObject
{
    public GameObject prefabToSpawn;
}
