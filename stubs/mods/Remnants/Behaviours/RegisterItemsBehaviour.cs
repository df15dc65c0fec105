// Stand-in for the Remnants mod (not the mod itself): on the ship's arrival, every item of the game
// gets a setting of its own, named after the item. An item name holding a character BepInEx forbids
// in setting names (' = [ ] ...) makes the binding throw, out of SceneManager.sceneLoaded.
using BepInEx.Configuration;

namespace Remnants.Behaviours
{
    public partial class RegisterItemsBehaviour
    {
        public static void StoreItemsRegisterAsScrap()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allItemsList == null || RemnantsPlugin.Instance == null) return;
            foreach (Item item in round.allItemsList.itemsList)
            {
                if (item == null || string.IsNullOrEmpty(item.itemName)) continue;
                RemnantsPlugin.Instance.Config.Bind(new ConfigDefinition("Scrap", item.itemName), true,
                    new ConfigDescription("Spawns as scrap on the moons."));
            }
        }
    }
}
