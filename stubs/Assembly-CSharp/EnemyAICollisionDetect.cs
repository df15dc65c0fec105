// Stand-in for the game's EnemyAICollisionDetect (Assembly-CSharp): an enemy's collider, pointing
// at its AI.
using UnityEngine;

public partial class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
}
