// Stand-in for the game's BuyableVehicle (Assembly-CSharp): a vehicle sold by the terminal, with the
// item delivered along with it (the Cruiser's manual).
using System;
using UnityEngine;

[Serializable]
public partial class BuyableVehicle
{
    public GameObject secondaryPrefab;
}
