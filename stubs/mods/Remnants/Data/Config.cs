// Stand-in for the Remnants mod (not the mod itself): its settings, one per scrap item, bound when
// the ship loads, under a key made from the item's name. Fault included: an item whose name holds
// a character BepInEx forbids in keys (' " [ ] = \) makes Bind throw, which stops the ship's load.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Remnants.Data
{
    public partial class Config
    {
        public Dictionary<string, ConfigEntry<int>> ItemSpawnWeights = new Dictionary<string, ConfigEntry<int>>();

        public void BindItemSettings(ConfigFile file, IEnumerable<Item> items)
        {
            foreach (Item item in items)
            {
                ItemSpawnWeights[item.itemName] = file.Bind("Items", item.itemName + " spawn weight", 10, "Weight of " + item.itemName + " among Remnants' scrap.");
            }
        }
    }
}
