// Stand-in for the game's IndoorMapHazard (Assembly-CSharp): one indoor trap of a moon and how
// many to place.
using System;
using UnityEngine;

[Serializable]
public partial class IndoorMapHazard
{
    public IndoorMapHazardType hazardType;
    public AnimationCurve numberToSpawn;
}
