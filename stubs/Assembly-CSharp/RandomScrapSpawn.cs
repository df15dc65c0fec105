// Stand-in for the game's RandomScrapSpawn (Assembly-CSharp): a scrap spawn point, possibly on a
// piece of furniture the scrap is parented to.
using UnityEngine;

public partial class RandomScrapSpawn : MonoBehaviour
{
    public Transform spawnWithParent;
}
