// Stand-in for the game's ManualCameraRenderer (Assembly-CSharp): a screen drawn by a camera (ship
// monitors, the terminal's radar).
using Unity.Netcode;
using UnityEngine;

public partial class ManualCameraRenderer : NetworkBehaviour
{
    public Camera cam;
    // The screen's glass; a screen without one is never switched on by the game.
    public MeshRenderer mesh;
    private bool isScreenOn;
}
