// Stand-in for the game's Turret (Assembly-CSharp): a turret and its current targets.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public partial class Turret : NetworkBehaviour
{
    public PlayerControllerB targetPlayerWithRotation;
    public Transform targetTransform;
}
