// Stand-in for the DawnLib mod (not the mod itself): DawnLib's registration of enemies (the network
// prefabs' enemy types) and of ship unlockables, each keyed from its name as items are (known game
// names by field, else the LethalLib mod's namespace, else "unknown_lib"). Fault included: two
// distinct enemies or unlockables sharing a name get the same key, and the second is refused
// ("duplicate key").
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Dawn
{
    public partial class DawnEnemyInfo
    {
        public NamespacedKey Key { get; }
        public EnemyType EnemyType { get; }

        public DawnEnemyInfo(NamespacedKey key, EnemyType enemyType)
        {
            Key = key;
            EnemyType = enemyType;
        }
    }

    public partial class DawnUnlockableItemInfo
    {
        public NamespacedKey Key { get; }
        public UnlockableItem UnlockableItem { get; }

        public DawnUnlockableItemInfo(NamespacedKey key, UnlockableItem unlockableItem)
        {
            Key = key;
            UnlockableItem = unlockableItem;
        }
    }

    public static partial class LethalContent
    {
        public static Registry<DawnEnemyInfo> Enemies = new Registry<DawnEnemyInfo>();
        public static Registry<DawnUnlockableItemInfo> Unlockables = new Registry<DawnUnlockableItemInfo>();
    }

    public static partial class EnemyKeys
    {
        public static NamespacedKey<DawnEnemyInfo> Flowerman = NamespacedKey<DawnEnemyInfo>.From("lethal_company", "flowerman");

        public static NamespacedKey<DawnEnemyInfo> GetByReflection(string name)
        {
            FieldInfo field = typeof(EnemyKeys).GetField(name, BindingFlags.Public | BindingFlags.Static);
            return field != null ? field.GetValue(null) as NamespacedKey<DawnEnemyInfo> : null;
        }
    }

    public static partial class UnlockableItemKeys
    {
        public static NamespacedKey<DawnUnlockableItemInfo> Teleporter = NamespacedKey<DawnUnlockableItemInfo>.From("lethal_company", "teleporter");

        public static NamespacedKey<DawnUnlockableItemInfo> GetByReflection(string name)
        {
            FieldInfo field = typeof(UnlockableItemKeys).GetField(name, BindingFlags.Public | BindingFlags.Static);
            return field != null ? field.GetValue(null) as NamespacedKey<DawnUnlockableItemInfo> : null;
        }
    }

    public static partial class EnemyRegistrationHandler
    {
        // Enemy types found on the network prefabs.
        internal static List<EnemyType> _networkPrefabEnemyTypes = new List<EnemyType>();

        public static void RegisterEnemies()
        {
            if (LethalContent.Enemies.IsFrozen) return;
            foreach (EnemyType enemy in _networkPrefabEnemyTypes)
            {
                if (enemy == null || enemy.enemyPrefab == null) continue;
                NamespacedKey key = EnemyKeys.GetByReflection(NamespacedKey.NormalizeStringForNamespacedKey(enemy.enemyName, true));
                if (key == null && Internal.LethalLibCompat.Enabled && Internal.LethalLibCompat.TryGetEnemyTypeFromLethalLib(enemy, out string modName))
                    key = NamespacedKey<DawnEnemyInfo>.From(modName, enemy.enemyName);
                if (key == null) key = NamespacedKey<DawnEnemyInfo>.From("unknown_lib", enemy.enemyName);
                if (LethalContent.Enemies.ContainsKey(key))
                {
                    Debug.LogError("DawnLib: duplicate key " + key + " for " + enemy.name + ", not registered.");
                    continue;
                }
                LethalContent.Enemies.Register(key, new DawnEnemyInfo(key, enemy));
            }
            LethalContent.Enemies.Freeze();
        }
    }

    public static partial class UnlockableRegistrationHandler
    {
        public static void FreezeShipUnlockables()
        {
            if (LethalContent.Unlockables.IsFrozen || StartOfRound.Instance == null || StartOfRound.Instance.unlockablesList == null) return;
            foreach (UnlockableItem unlockable in StartOfRound.Instance.unlockablesList.unlockables)
            {
                if (unlockable == null) continue;
                NamespacedKey key = UnlockableItemKeys.GetByReflection(NamespacedKey.NormalizeStringForNamespacedKey(unlockable.unlockableName, true));
                if (key == null && Internal.LethalLibCompat.Enabled && Internal.LethalLibCompat.TryGetUnlockableItemFromLethalLib(unlockable, out string modName))
                    key = NamespacedKey<DawnUnlockableItemInfo>.From(modName, unlockable.unlockableName);
                if (key == null) key = NamespacedKey<DawnUnlockableItemInfo>.From("unknown_lib", unlockable.unlockableName);
                if (LethalContent.Unlockables.ContainsKey(key))
                {
                    Debug.LogError("DawnLib: duplicate key " + key + " for " + unlockable.unlockableName + ", not registered.");
                    continue;
                }
                LethalContent.Unlockables.Register(key, new DawnUnlockableItemInfo(key, unlockable));
            }
            LethalContent.Unlockables.Freeze();
        }
    }
}
