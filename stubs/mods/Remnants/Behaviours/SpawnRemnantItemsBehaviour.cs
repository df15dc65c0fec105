// Stand-in for the Remnants mod (not the mod itself): on landing (host) it lays its scrap inside
// the interior, each item a random one of its items, placed at a random AI node. Fault included: an
// interior without AI nodes throws IndexOutOfRangeException, which stops the landing.
using System.Collections.Generic;
using UnityEngine;

namespace Remnants.Behaviours
{
    public partial class SpawnRemnantItemsBehaviour : MonoBehaviour
    {
        public Item[] remnantItems = new Item[0];
        public int itemsToSpawn = 3;
        public List<GameObject> spawned = new List<GameObject>();

        public void SpawnRemnantItems(RoundManager roundManager)
        {
            for (int i = 0; i < itemsToSpawn; i++)
            {
                GameObject node = roundManager.insideAINodes[Random.Range(0, roundManager.insideAINodes.Length)];
                Item item = remnantItems[Random.Range(0, remnantItems.Length)];
                spawned.Add(Object.Instantiate(item.spawnPrefab, node.transform.position, Quaternion.identity));
            }
        }
    }
}
