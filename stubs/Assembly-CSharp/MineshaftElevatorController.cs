// Stand-in for the game's MineshaftElevatorController (Assembly-CSharp): the Mineshaft elevator.
using Unity.Netcode;
using UnityEngine;

public partial class MineshaftElevatorController : NetworkBehaviour
{
    public Transform elevatorBottomPoint;
}
