// Stand-in for the game's QuicksandTrigger (Assembly-CSharp): quicksand or water slowing players.
using UnityEngine;

public partial class QuicksandTrigger : MonoBehaviour
{
    public float movementHinderance = 1.6f;
}
