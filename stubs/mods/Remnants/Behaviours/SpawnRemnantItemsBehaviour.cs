// Stand-in for the Remnants mod (not the mod itself): on landing (host) it lays its scrap inside
// the interior, each item at a random AI node. Fault included: an interior without AI nodes
// throws IndexOutOfRangeException, which stops the landing.
using UnityEngine;

namespace Remnants.Behaviours
{
    public partial class SpawnRemnantItemsBehaviour : MonoBehaviour
    {
        public int itemsToSpawn = 3;
        public int spawned;

        public void SpawnRemnantItems(RoundManager roundManager)
        {
            for (int i = 0; i < itemsToSpawn; i++)
            {
                GameObject node = roundManager.insideAINodes[Random.Range(0, roundManager.insideAINodes.Length)];
                spawned++;
            }
        }
    }
}
