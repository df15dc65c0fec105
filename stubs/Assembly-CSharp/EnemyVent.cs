// Stand-in for the game's EnemyVent (Assembly-CSharp): a vent enemies come out of; RoundManager
// lists them (allEnemyVents).
using UnityEngine;

public partial class EnemyVent : MonoBehaviour
{
}
