// Stand-in for the LittleCompany mod (not the mod itself): the pass over every item of the game at
// start. It writes a warning for each item without a spawnPrefab (about 1,800 harmless lines in the
// real game) and one for an item whose prefab has no GrabbableObject.
namespace LittleCompany.modifications
{
    public static class ItemModification
    {
        public static void LoadItems()
        {
            foreach (Item item in StartOfRound.Instance.allItemsList.itemsList)
            {
                if (item.spawnPrefab == null)
                {
                    Plugin.Log.LogWarning("Item " + item.itemName + " had no spawnPrefab");
                }
                else if (item.spawnPrefab.GetComponent<GrabbableObject>() == null)
                {
                    Plugin.Log.LogWarning("Item " + item.itemName + " has no GrabbableObject on its spawnPrefab");
                }
            }
        }
    }
}
