// Stand-in for the LethalLib mod (not the mod itself): its registries of mod items and ship
// unlockables, each entry kept with the name of the mod (assembly) that registered it.
using System.Collections.Generic;
using System.Reflection;

namespace LethalLib.Modules
{
    public class Items
    {
        public class ScrapItem
        {
            public Item item;
            public string modName;
        }

        public static List<ScrapItem> scrapItems = new List<ScrapItem>();

        public static void RegisterScrap(Item spawnableItem)
        {
            scrapItems.Add(new ScrapItem { item = spawnableItem, modName = Assembly.GetCallingAssembly().GetName().Name });
        }
    }

    public class Unlockables
    {
        public class RegisteredUnlockable
        {
            public UnlockableItem unlockable;
            public string modName;
        }

        public static List<RegisteredUnlockable> registeredUnlockables = new List<RegisteredUnlockable>();
    }
}
