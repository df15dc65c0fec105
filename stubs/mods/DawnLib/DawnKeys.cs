// Stand-in for the DawnLib mod (not the mod itself): how DawnLib derives an item's key from its name
// (the game's known items by field name, else the LethalLib mod's namespace, else "unknown_lib"),
// its registry of items, and the registration handler that gives each item of the game's list its
// DawnLib info and freezes the registry. Fault included: two distinct items sharing a name get the
// same key; the second is refused ("duplicate key") and never gets its DawnLib info.
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using LethalLib.Modules;
using UnityEngine;

namespace Dawn
{
    public partial class NamespacedKey
    {
        // "Jet Pack-2" gives "jet_pack_2", or "JetPack2" for a C# field name.
        public static string NormalizeStringForNamespacedKey(string input, bool CSharpName)
        {
            var b = new StringBuilder();
            bool upper = true;
            foreach (char c in input ?? "")
            {
                if (!char.IsLetterOrDigit(c))
                {
                    if (!CSharpName && b.Length > 0 && b[b.Length - 1] != '_') b.Append('_');
                    upper = true;
                    continue;
                }
                b.Append(CSharpName ? (upper ? char.ToUpperInvariant(c) : c) : char.ToLowerInvariant(c));
                upper = false;
            }
            return b.ToString().TrimEnd('_');
        }
    }

    public partial class NamespacedKey<T> : NamespacedKey where T : class
    {
        public NamespacedKey(string @namespace, string key) : base(@namespace, key)
        {
        }

        public static NamespacedKey<T> From(string @namespace, string key)
        {
            return new NamespacedKey<T>(@namespace, NormalizeStringForNamespacedKey(key, false));
        }
    }

    public partial class Registry<T> : IEnumerable<T> where T : class
    {
        private readonly Dictionary<string, T> _entries = new Dictionary<string, T>();

        public bool IsFrozen { get; private set; }

        public IEnumerable<T> Values => _entries.Values;

        public bool ContainsKey(NamespacedKey key) => _entries.ContainsKey(key.ToString());

        public void Register(NamespacedKey key, T value) => _entries.Add(key.ToString(), value);

        public void Freeze() => IsFrozen = true;

        public IEnumerator<T> GetEnumerator() => _entries.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static partial class LethalContent
    {
        public static Registry<DawnItemInfo> Items = new Registry<DawnItemInfo>();
    }

    // The game's own items, by field name.
    public static partial class ItemKeys
    {
        public static NamespacedKey<DawnItemInfo> Shovel = NamespacedKey<DawnItemInfo>.From("lethal_company", "shovel");

        public static NamespacedKey<DawnItemInfo> GetByReflection(string name)
        {
            FieldInfo field = typeof(ItemKeys).GetField(name, BindingFlags.Public | BindingFlags.Static);
            return field != null ? field.GetValue(null) as NamespacedKey<DawnItemInfo> : null;
        }
    }

    public static partial class ItemRegistrationHandler
    {
        public static void FreezeItemContent()
        {
            if (LethalContent.Items.IsFrozen) return;
            foreach (Item item in StartOfRound.Instance.allItemsList.itemsList)
            {
                if (item == null || item.DawnInfo != null) continue;
                NamespacedKey key = ItemKeys.GetByReflection(NamespacedKey.NormalizeStringForNamespacedKey(item.itemName, true));
                if (key == null && Internal.LethalLibCompat.Enabled && Internal.LethalLibCompat.TryGetItemFromLethalLib(item, out string modName))
                    key = NamespacedKey<DawnItemInfo>.From(modName, item.itemName);
                if (key == null) key = NamespacedKey<DawnItemInfo>.From("unknown_lib", item.itemName);
                if (LethalContent.Items.ContainsKey(key))
                {
                    Debug.LogError("DawnLib: duplicate key " + key + " for " + item.name + ", not registered.");
                    continue;
                }
                var info = new DawnItemInfo(key, item);
                item.DawnInfo = info;
                LethalContent.Items.Register(key, info);
            }
            LethalContent.Items.Freeze();
        }
    }
}

namespace Dawn.Internal
{
    // DawnLib's bridge to the LethalLib mod, used only when LethalLib is loaded: the name of the mod
    // that registered the object through LethalLib, as a key namespace.
    public static partial class LethalLibCompat
    {
        public static bool Enabled => Chainloader.PluginInfos.ContainsKey("LethalLib");

        public static bool TryGetItemFromLethalLib(Item item, out string modName)
        {
            Items.ScrapItem entry = Items.scrapItems.Find(s => s.item == item);
            modName = entry != null ? NamespacedKey.NormalizeStringForNamespacedKey(entry.modName, false) : null;
            return entry != null;
        }

        public static bool TryGetEnemyTypeFromLethalLib(EnemyType enemyType, out string modName)
        {
            Enemies.SpawnableEnemy entry = Enemies.spawnableEnemies.Find(s => s.enemy == enemyType);
            modName = entry != null ? NamespacedKey.NormalizeStringForNamespacedKey(entry.modName, false) : null;
            return entry != null;
        }

        public static bool TryGetUnlockableItemFromLethalLib(UnlockableItem unlockableItem, out string modName)
        {
            Unlockables.RegisteredUnlockable entry = Unlockables.registeredUnlockables.Find(s => s.unlockable == unlockableItem);
            modName = entry != null ? NamespacedKey.NormalizeStringForNamespacedKey(entry.modName, false) : null;
            return entry != null;
        }
    }
}
