// Stand-in for the game's SpawnableOutsideObjectWithRarity (Assembly-CSharp): an outdoor object
// entry of a moon with the curve giving how many are placed.
using System;
using UnityEngine;

[Serializable]
public partial class SpawnableOutsideObjectWithRarity
{
    public SpawnableOutsideObject spawnableObject;
    public AnimationCurve randomAmount;
}
