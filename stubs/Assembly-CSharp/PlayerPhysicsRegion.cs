// Stand-in for the game's PlayerPhysicsRegion (Assembly-CSharp): a moving area that carries players
// (ClosestPointDiagnostic finds the type by name).
using UnityEngine;

public partial class PlayerPhysicsRegion : MonoBehaviour
{
}
