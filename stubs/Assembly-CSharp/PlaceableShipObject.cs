// Stand-in for the game's PlaceableShipObject (Assembly-CSharp): a piece of ship furniture the
// players can move.
using UnityEngine;

public partial class PlaceableShipObject : MonoBehaviour
{
    // Object the furniture follows; null for furniture standing on its own.
    public GameObject parentObject;
}
