using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // Rebalances the scrap of each map while it is built, on the host only (clients get
    // the result through the network).
    //
    // The number of items gets a minimum that grows with the dungeon size, and the amount
    // multiplier grows with the number of players. The value multiplier is then either set
    // so that the expected money follows the dungeon size and the moon's risk group, or,
    // when that gives no result, divided by the factor that raised the count so that the
    // total value stays the same.
    //
    // Every change is undone once the map has been built.
    internal static class ScrapBalance
    {
        // Amount multiplier at 10 players. 1 at ReferencePlayers or below, straight line
        // between both: scrapAmountMultiplier x (1 + (players - ReferencePlayers) x (this - 1) / (10 - ReferencePlayers)).
        internal static float MultiplierAt10 = 1.5f;
        /// <summary>
        /// PlayerFactor divides by 10 - ReferencePlayers, so this has to stay below 10.
        /// </summary>
        internal static int ReferencePlayers = 4;

        // When the number of items is raised: divide the value multiplier by the factor
        // that raised the number, so that the total value is unchanged (true), or leave
        // the value multiplier alone and keep the higher total (false).
        internal static bool KeepTotalValue = true;

        // Minimum number of items per unit of dungeon size, read while the map is built.
        // The number never drops: a map above the minimum is kept.
        internal static float MinPerSize = 7f;

        // Rebalances the share of each mod's items in the level's scrap table.
        internal static bool SharesEnabled = true;

        // Mods whose share is lowered. The name is the namespace in the item's Dawn key
        // ("nuclear_foxsmilingcritters:Item_Coin" -> "nuclear_foxsmilingcritters"),
        // in any case. Has no effect without shares.
        internal static HashSet<string> LoweredMods = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Mods whose share is raised. Has no effect without shares.
        internal static HashSet<string> RaisedMods = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Bonus on the share of the base game's items on vanilla moons. Has no effect
        // without shares.
        internal static double HomeBonus = 1.33;

        // Maximum share of a single item in the moon's scrap table: 0,015 = 1,5 %.
        internal static double ItemCap = 0.015;

        // Sets the value multiplier so that the expected money follows the dungeon size
        // and the moon's risk group.
        internal static bool MoneyByRisk = true;

        // Money per unit of dungeon size for each risk group.
        internal static double[] Tariffs = { 475d, 625d, 800d, 950d };

        // Vanilla value multiplier.
        private const float BaseValue = 0.4f;

        // Names of the risk groups, for the log.
        private static readonly string[] GroupNames = { "facile", "moyenne", "difficile", "très difficile" };

        // Vanilla moons, matched on the planet name without its leading digits, dashes
        // and spaces.
        private static readonly HashSet<string> VanillaMoons = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Experimentation", "Assurance", "Vow", "Offense", "March", "Adamance", "Rend",
            "Dine", "Titan", "Artifice", "Embrion", "Liquidation",
        };

        // Every rarity changed during the current map (restored at the end of the map).
        private static readonly List<KeyValuePair<SpawnableItemWithRarity, int>> SavedRarities = new List<KeyValuePair<SpawnableItemWithRarity, int>>();
        private static PropertyInfo _dawnInfo;
        private static bool _dawnTried;
        private static readonly Dictionary<Item, string> Namespaces = new Dictionary<Item, string>();

        private static FieldInfo _dungeonGenerator;
        private static bool _active;
        private static SelectableLevel _level;
        private static int _minScrap;
        private static int _maxScrap;
        private static float _amount;
        private static float _value;
        private static string _summary; // log line for this map, printed once the map is built

        internal static bool Apply(Harmony h)
        {
            // Type.EmptyTypes selects the overload without parameters. Returning false tells the
            // caller nothing was patched.
            MethodInfo target = AccessTools.Method(typeof(RoundManager), "SpawnScrapInLevel", Type.EmptyTypes);
            if (target == null)
                return false;
            // May be null; DungeonSize then uses the fallback.
            _dungeonGenerator = AccessTools.Field(typeof(RoundManager), "dungeonGenerator");
            // Priority.Last makes this prefix run after other mods' prefixes, so it sees the level
            // as they left it. The finalizer runs even when SpawnScrapInLevel throws, so the
            // settings are always restored.
            h.Patch(target,
                prefix: new HarmonyMethod(typeof(ScrapBalance), "BeforeSpawn") { priority = Priority.Last },
                finalizer: new HarmonyMethod(typeof(ScrapBalance), "AfterSpawn"));
            return true;
        }

        // Multiplier from the player count: 1 up to ReferencePlayers, MultiplierAt10 at
        // 10 players, straight line between both.
        internal static float PlayerFactor(int players)
        {
            // A MultiplierAt10 of 1 or less turns the bonus off; it never lowers the amount.
            if (players <= ReferencePlayers || MultiplierAt10 <= 1f)
                return 1f;
            // Example: ReferencePlayers 4, MultiplierAt10 1.5, 7 players → 1 + 3 × 0.5 / 6 = 1.25.
            // The line keeps rising past 10: 12 players → 1.67.
            return 1f + (players - ReferencePlayers) * (MultiplierAt10 - 1f) / (10 - ReferencePlayers);
        }

        // Current dungeon's length multiplier, read through reflection from the round
        // manager's dungeon generator. Falls back to
        // factorySizeMultiplier x mapSizeMultiplier when the generator cannot be read.
        private static float DungeonSize(RoundManager rm)
        {
            try
            {
                object manager = _dungeonGenerator != null ? _dungeonGenerator.GetValue(rm) : null;
                object generator = null;
                if (manager != null)
                {
                    // The generator is read either as a field or as a property named Generator on
                    // the manager.
                    FieldInfo f = AccessTools.Field(manager.GetType(), "Generator");
                    if (f != null) generator = f.GetValue(manager);
                    else
                    {
                        PropertyInfo p = AccessTools.Property(manager.GetType(), "Generator");
                        if (p != null) generator = p.GetValue(manager, null);
                    }
                }
                if (generator != null)
                {
                    FieldInfo f = AccessTools.Field(generator.GetType(), "LengthMultiplier");
                    if (f != null && f.FieldType == typeof(float))
                    {
                        float size = (float)f.GetValue(generator);
                        // Values outside (0.05, 50) are not used; the fallback is taken instead.
                        if (size > 0.05f && size < 50f) // sanity check
                            return size;
                    }
                }
            }
            catch (Exception) { /* keep the fallback */ }
            if (rm.currentLevel != null)
                return rm.currentLevel.factorySizeMultiplier * rm.mapSizeMultiplier;
            // 0 turns off both the minimum and the money target for this map.
            return 0f;
        }

        // Runs before the scrap is spawned: raises the item count, the amount multiplier
        // and the mods' shares, then sets the value multiplier.
        private static void BeforeSpawn(RoundManager __instance)
        {
            // Cleared first, so AfterSpawn and Restore do nothing for a map that is skipped below.
            _active = false;
            SelectableLevel level = __instance != null ? __instance.currentLevel : null;
            if (level == null || !Plugin.IsHost || !level.spawnEnemiesAndScrap || level.maxScrap <= 0)
                return;

            // The originals are saved and _active is set before anything changes, so Restore in
            // the catch can undo a partly applied change.
            _level = level;
            _minScrap = level.minScrap;
            _maxScrap = level.maxScrap;
            _amount = __instance.scrapAmountMultiplier;
            _value = __instance.scrapValueMultiplier;
            _active = true;

            try
            {
                float size = DungeonSize(__instance);
                // The 0.001 margin stops a float result just above an integer from rounding up a
                // whole item. Example: 7 × 1.5 = 10.5 → 11.
                int items = MinPerSize > 0f && size > 0f ? Mathf.CeilToInt(MinPerSize * size - 0.001f) : 0;

                // number of items
                string numbers = "pas de minimum";
                float countFactor = 1f;
                if (items > level.minScrap)
                {
                    int extra = items - level.minScrap;
                    // maxScrap is treated as exclusive, as in ApplyMoney. Example: 8-12 → (8 + 11)
                    // / 2 = 9.5, and 3 extra items → factor 12.5 / 9.5 ≈ 1.32. The floor of 1
                    // keeps the division finite for a 0-1 range.
                    float average = Mathf.Max(1f, (level.minScrap + Mathf.Max(level.minScrap, level.maxScrap - 1)) / 2f);
                    countFactor = (average + extra) / average;
                    // Both bounds move by the same amount, so the width of the range is kept.
                    level.minScrap += extra;
                    level.maxScrap += extra;
                    numbers = "minimum de " + items + " appliqué (" + _minScrap + "-" + _maxScrap + " → " + level.minScrap + "-" + level.maxScrap + ")";
                }
                else if (items > 0)
                    numbers = "déjà au-dessus du minimum de " + items + " (" + _minScrap + "-" + _maxScrap + ")";

                // number of players
                int players = StartOfRound.Instance != null ? StartOfRound.Instance.connectedPlayersAmount + 1 : 1;
                float playerFactor = PlayerFactor(players);
                string bonus = "pas de bonus de joueurs";
                if (playerFactor > 1f)
                {
                    // Scales the saved original, so the bonus is applied once on top of the game's
                    // multiplier.
                    __instance.scrapAmountMultiplier = _amount * playerFactor;
                    bonus = "bonus x" + playerFactor.ToString("0.##") + " pour " + players + " joueurs";
                }

                float factor = countFactor * playerFactor;
                // ApplyShares runs before ApplyMoney because ApplyMoney averages item values over
                // the rarities it has just changed.
                string shares = ApplyShares(level);
                string money = "";
                // A money target takes precedence. KeepTotalValue only applies when ApplyMoney
                // returns null.
                string moneyText = MoneyByRisk ? ApplyMoney(__instance, level, size) : null;
                if (moneyText != null)
                    money = " ; " + moneyText;
                else if (KeepTotalValue && factor > 1.001f)
                {
                    // Example: 1.32 × 1.25 = 1.65, so 0.4 / 1.65 ≈ 0.24.
                    __instance.scrapValueMultiplier = _value / factor; // same total value
                    money = " ; valeur de chaque objet /" + factor.ToString("0.##") + " (même argent au total)";
                }

                _summary = "Objets sur " + level.PlanetName + " (taille " + size.ToString("0.##") + ", " + players + " joueurs) : "
                    + numbers + " ; " + bonus + (shares.Length > 0 ? " ; " + shares : "") + money + ".";
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Équilibrage des objets : erreur, réglages d'origine remis pour cette manche.\n" + ex);
                // Restore also clears _active, so AfterSpawn logs nothing for this map.
                Restore(__instance);
            }
        }

        // Restores the settings once the map has been built and reports the total and the
        // most expensive items actually present.
        private static void AfterSpawn(RoundManager __instance)
        {
            if (!_active)
                return;
            // Restores before the report, so an error in the report cannot leave the settings
            // changed.
            Restore(__instance);

            try
            {
                int count = 0;
                int value = 0;
                var top = new List<GrabbableObject>();
                foreach (GrabbableObject g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
                {
                    // Only scrap lying in the level is counted. Items in the ship or the elevator
                    // are left out.
                    if (g == null || g.itemProperties == null || !g.itemProperties.isScrap
                        || g.isInShipRoom || g.isInElevator)
                        continue;
                    count++;
                    value += g.scrapValue;
                    top.Add(g);
                }
                // Highest value first; the log lists the first five.
                top.Sort((a, b) => b.scrapValue.CompareTo(a.scrapValue));
                var priciest = new List<string>();
                for (int i = 0; i < top.Count && i < 5; i++)
                {
                    priciest.Add(top[i].itemProperties.itemName + " " + top[i].scrapValue + " $");
                }
                Plugin.Log.LogInfo(_summary + " Sur la carte : " + count + " objets, " + value + " $ au total. Les plus chers : "
                    + (priciest.Count > 0 ? string.Join(", ", priciest.ToArray()) : "aucun") + ".");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Équilibrage des objets : bilan de la carte impossible (" + ex.Message + ").");
            }
        }

        // Groups the level's scrap by mod namespace and multiplies each group's rarities
        // by the factor computed for it (auto, lowered or raised, with the home bonus for
        // the base game's items on vanilla moons and the per-item cap).
        private static string ApplyShares(SelectableLevel level)
        {
            if (!SharesEnabled || level.spawnableScrap == null)
                return "";

            var items = new List<SpawnableItemWithRarity>();
            var rarities = new List<double>();
            var index = new List<int>();
            var signs = new List<int>(); // 0 auto, 1 lower, 2 raise
            var bonuses = new List<double>(); // bonus multiplier of this mod's share
            var names = new List<string>();
            var groups = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            bool vanilla = IsVanillaMoon(level);
            foreach (SpawnableItemWithRarity entry in level.spawnableScrap)
            {
                // Null entries and rarities of 0 or less are neither counted nor changed.
                if (entry == null || entry.spawnableItem == null || entry.rarity <= 0)
                    continue;
                string name = NamespaceOf(entry.spawnableItem);
                int g;
                if (!groups.TryGetValue(name, out g))
                {
                    g = signs.Count;
                    groups[name] = g;
                    names.Add(name);
                    // Items without a namespace fall into the "" group, which is always auto and
                    // never lowered or raised.
                    signs.Add(name.Length > 0 && LoweredMods.Contains(name) ? ScrapSharesMath.Lowered
                        : (name.Length > 0 && RaisedMods.Contains(name) ? ScrapSharesMath.Raised : ScrapSharesMath.Unchanged));
                    bonuses.Add(vanilla && name == "lethal_company" ? HomeBonus : 1d);
                }

                items.Add(entry);
                rarities.Add(entry.rarity);
                index.Add(g);
            }

            // One factor per group, indexed like signs. Null leaves the whole table as it is.
            double[] weights = ScrapSharesMath.FamilyFactors(rarities, index, signs, bonuses, ItemCap);
            if (weights == null)
                return "parts par mod inchangées";

            double total = 0;
            foreach (double rarity in rarities)
                total += rarity;

            var wsum = new double[signs.Count];
            for (int i = 0; i < items.Count; i++)
                wsum[index[i]] += rarities[i] / total;

            for (int i = 0; i < items.Count; i++)
            {
                int f = index[i];
                double weight = weights[f];
                if (Math.Abs(weight - 1d) < 1e-6)
                    continue; // share intact
                // Saved before the write, so Restore can put back the table's own value.
                SavedRarities.Add(new KeyValuePair<SpawnableItemWithRarity, int>(items[i], items[i].rarity));
                // The floor of 1 keeps every listed item possible. Example: rarity 3 × 0.2 = 0.6 →
                // 1. Math.Round rounds halves to even: 2.5 → 2.
                items[i].rarity = Math.Max(1, (int)Math.Round(rarities[i] * weight));
            }

            var desc = new List<string>();
            for (int f = 0; f < signs.Count; f++)
            {
                // Only lowered or raised groups whose factor moved by more than 0.5 % are logged.
                if (signs[f] == ScrapSharesMath.Unchanged || Math.Abs(weights[f] - 1d) <= 0.005)
                    continue;
                desc.Add(Label(names[f]) + " " + (100d * wsum[f]).ToString("0.#") + " → "
                    + (100d * wsum[f] * weights[f]).ToString("0.#") + " %");
            }

            return "parts par mod : " + (desc.Count > 0 ? string.Join(", ", desc.ToArray()) : "déjà justes");
        }

        // Sets the value multiplier so that the expected number of items times their
        // average value meets the target money of the moon's risk group for this dungeon
        // size. Returns null when no target can be computed.
        private static string ApplyMoney(RoundManager rm, SelectableLevel level, float size)
        {
            if (size <= 0f || level.spawnableScrap == null)
                return null;

            double low = level.minScrap;
            // maxScrap is treated as exclusive, as in BeforeSpawn.
            double high = Math.Max(level.minScrap, level.maxScrap - 1);
            double expected = (low + high) / 2d * rm.scrapAmountMultiplier + (rm.currentDungeonType == 4 ? 6 : 0);
            double weightSum = 0d;
            double valueSum = 0d;
            for (int i = 0; i < level.spawnableScrap.Count; i++)
            {
                SpawnableItemWithRarity entry = level.spawnableScrap[i];
                if (entry == null || entry.spawnableItem == null)
                    continue;
                // The entry at increasedScrapSpawnRateIndex counts with rarity 100, whatever its
                // table value.
                int rarity = i == rm.increasedScrapSpawnRateIndex ? 100 : entry.rarity;
                if (rarity <= 0)
                    continue;
                Item item = entry.spawnableItem;
                weightSum += rarity;
                // Average raw value before the value multiplier. Example: 40-80 → (40 + 79) / 2 =
                // 59.5.
                valueSum += rarity * (item.minValue + Math.Max(item.minValue, item.maxValue - 1)) / 2d;
            }
            if (expected <= 0d || weightSum <= 0d || valueSum <= 0d)
                return null;

            int group = ScrapSharesMath.RiskGroup(level.riskLevel);
            // Example: an incoming multiplier of 0.6 gives 1.5. _amount excludes the player bonus,
            // so extra players raise the expected count but not the target, and each item is worth
            // less.
            double valueFactor = _value > 0f ? _value / BaseValue : 1d;
            double amountFactor = _amount > 0f ? _amount : 1d;
            double target = ScrapSharesMath.TargetMoney(size, group, Tariffs, valueFactor, amountFactor);
            if (target <= 0d)
                return null;

            // Clamped to [0.005, 4]. Example: target 950, 20 items, average 60 → 950 / 1200 ≈
            // 0.79.
            double multiplier = Math.Max(0.005, Math.Min(4d, target / (expected * (valueSum / weightSum))));
            rm.scrapValueMultiplier = (float)multiplier;
            double time = valueFactor * amountFactor;
            // RiskGroup has to return 0-3 to index Tariffs and GroupNames.
            return "argent visé (" + GroupNames[group] + ", " + level.riskLevel + ") : taille " + size.ToString("0.##")
                + " × " + Tariffs[group] + " $" + (Math.Abs(time - 1d) > 0.01 ? " × temps " + time.ToString("0.##") : "")
                + " = " + Math.Round(target) + " $ pour ≈ " + expected.ToString("0.#") + " objets (valeur ×"
                + (multiplier / BaseValue).ToString("0.##") + ")";
        }

        private static string Label(string ns)
        {
            switch (ns)
            {
                case "nuclear_foxsmilingcritters": return "H";
                case "lethal_company": return "jeu de base";
                default: return ns;
            }
        }

        private static bool IsVanillaMoon(SelectableLevel level)
        {
            string name = level.PlanetName ?? "";
            int start = 0;
            // Example: "85 Rend" → "Rend".
            while (start < name.Length && (char.IsDigit(name[start]) || name[start] == '-' || name[start] == ' '))
                start++;
            return VanillaMoons.Contains(name.Substring(start));
        }

        // Namespace of the item's Dawn key ("namespace:name"), or "" when Dawn is absent
        // or the item has no key.
        private static string NamespaceOf(Item item)
        {
            string value;
            // Results are cached per item, empty ones included, so the reflection runs once per
            // item.
            if (Namespaces.TryGetValue(item, out value))
                return value;
            value = "";

            try
            {
                if (!_dawnTried)
                {
                    // Set before the lookup, so a failed Dawn lookup is not retried.
                    _dawnTried = true;
                    Type dawn = TypeIndex.Find("Dawn.Interfaces.IDawnObject");
                    if (dawn != null && dawn.IsAssignableFrom(typeof(Item)))
                        _dawnInfo = dawn.GetProperty("DawnInfo");
                }
                object info = _dawnInfo != null ? _dawnInfo.GetValue(item, null) : null;
                // TypedKey is tried first, then Key.
                object key = info == null ? null : (Member(info, "TypedKey") ?? Member(info, "Key"));
                string text = key != null ? key.ToString() : "";
                int end = text.IndexOf(':');
                // Text before the first ':' only. A key starting with ':' or without one gives "".
                if (end > 0)
                    value = text.Substring(0, end);
            }
            catch (Exception) { /* Dawn absent or incompatible: no namespace */ }

            Namespaces[item] = value;
            return value;
        }

        private static object Member(object o, string name)
        {
            Traverse t = Traverse.Create(o);
            Traverse p = t.Property(name);
            // Property first, then field; null when neither exists.
            if (p.PropertyExists())
                return p.GetValue();
            Traverse f = t.Field(name);
            return f.FieldExists() ? f.GetValue() : null;
        }

        private static void Restore(RoundManager rm)
        {
            // Restore can be called from both the catch and the finalizer; the second call does
            // nothing.
            if (!_active)
                return;
            _active = false;

            for (int i = 0; i < SavedRarities.Count; i++)
                if (SavedRarities[i].Key != null)
                    SavedRarities[i].Key.rarity = SavedRarities[i].Value;
            SavedRarities.Clear();

            if (_level != null)
            {
                _level.minScrap = _minScrap;
                _level.maxScrap = _maxScrap;
            }
            if (rm != null)
            {
                rm.scrapAmountMultiplier = _amount;
                rm.scrapValueMultiplier = _value;
            }
            _level = null;
        }
    }

}
