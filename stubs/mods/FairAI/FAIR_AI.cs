// Stand-in for the FairAI mod (not the mod itself): its module on each turret, holding the monster
// the turret aims at.
using UnityEngine;

namespace FairAI
{
    public partial class FAIR_AI : MonoBehaviour
    {
        public EnemyAI targetWithRotation;
    }
}
