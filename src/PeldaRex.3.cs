/*
 * Three independent Harmony patches for the game and its loaded libraries, each installed by its
 * own static Apply(Harmony) that looks up its targets by name and returns false when the required
 * ones are missing. One postfix moves an outdoor enemy spawn position onto navmesh built for that
 * enemy's agent type. A second class wraps DawnLib's registration methods: a prefix temporarily
 * renames entries whose computed keys would collide, and a finalizer restores the names. Each
 * rename is also kept in a list so that a later LunarConfig postfix can point its name tables back
 * at the key the first entry kept. A third postfix rewrites the clone suffix of spawned dungeon
 * tiles and counts renames per generated floor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace PeldaRex
{
    // Une position d'apparition dehors peut tomber hors du sol de navigation
    // du profil d'agent du monstre (« Failed to create agent », monstre
    // immobile). Si rien n'est trouvé à 1 m sur la grille de son profil, on
    // cherche dans un rayon de 10 m autour de la position, puis autour de
    // chaque point d'apparition ; sinon la position est gardée.
    internal static class OutsideSpawnOffNavMeshFix
    {
        /// <summary>
        /// Shared by the info log and the exception warning; the post-increment compares the old
        /// value, so the first ten calls that reach either log write a line and later ones stay
        /// silent.
        /// </summary>
        private static int _told;

        /// <summary>
        /// Rewritten on every call that gets past the null checks, including calls where the
        /// position is already usable; it holds the enemy, position, agent type and both sampling
        /// results.
        /// </summary>
        internal static string Last;

        /// <summary>
        /// Patches nothing and returns false when RoundManager has no method of that name.
        /// </summary>
        internal static bool Apply(Harmony h)
        {
            MethodInfo target = AccessTools.Method(typeof(RoundManager),
                "PositionWithDenialPointsChecked");
            if (target == null) return false;
            h.Patch(target, postfix: new HarmonyMethod(
                typeof(OutsideSpawnOffNavMeshFix), nameof(Postfix)));
            return true;
        }

        /// <summary>
        /// Harmony binds __result by reference, so assigning it replaces the position the game
        /// receives; spawnPoints and enemyType bind by name to the target's parameters.
        /// </summary>
        private static void Postfix(RoundManager __instance, ref Vector3 __result,
            GameObject[] spawnPoints, EnemyType enemyType)
        {
            // Exceptions are caught so the spawn goes ahead with whatever __result holds at that
            // point.
            try
            {
                if (__instance == null || enemyType == null) return;
                // This size-limit layermask serves as the NavMesh area mask for every sampling
                // below.
                int mask = __instance.GetLayermaskForEnemySizeLimit(enemyType);
                // Passing true includes inactive children, so an agent that is disabled on the
                // prefab still gives its agent type.
                NavMeshAgent sample = enemyType.enemyPrefab != null
                    ? enemyType.enemyPrefab.GetComponentInChildren<NavMeshAgent>(true)
                    : null;
                // Le profil de l'agent du modèle, le profil par défaut sinon.
                int agentType = sample != null ? sample.agentTypeID : 0;
                // With this filter, SamplePosition only considers navmesh baked for that agent
                // type and those areas.
                var agentFilter = new NavMeshQueryFilter
                {
                    agentTypeID = agentType,
                    areaMask = mask
                };
                // Sondage à 1 m sur toutes les grilles, puis sur celle du
                // profil du monstre seulement.
                bool genericSampleOk = NavMesh.SamplePosition(__result,
                    out NavMeshHit generic, 1f, mask);
                // Only this result decides anything; genericSampleOk is just reported. A point on
                // the default mesh but off a larger enemy's mesh gives true then false, and the
                // search below runs.
                bool agentSampleOk = NavMesh.SamplePosition(__result,
                    out NavMeshHit navHit, 1f, agentFilter);
                Last = "« " + enemyType.enemyName + " » à " + __result.ToString("F1")
                    + ", profil d'agent " + agentFilter.agentTypeID
                    + (sample != null ? " (" + NavMesh.GetSettingsNameFromID(sample.agentTypeID) + ")"
                        : " (pas d'agent sur le modèle)")
                    + ", sol à 1 m : profil par défaut " + genericSampleOk
                    + ", profil du monstre " + agentSampleOk
                    + " (" + Time.realtimeSinceStartup.ToString("F1") + " s)";
                // A position within 1 m of the enemy's own mesh is left exactly as the game
                // computed it.
                if (agentSampleOk) return;

                // Kept so the log can show the position before it was moved.
                Vector3 vanilla = __result;
                string rescuedBy = null;
                // First search: the nearest point of the agent's mesh within 10 m of the computed
                // position.
                if (NavMesh.SamplePosition(vanilla, out navHit, 10f, agentFilter))
                {
                    __result = navHit.position;
                    rescuedBy = "sol le plus proche";
                }
                else if (spawnPoints != null)
                {
                    // Rien dans le rayon : on essaie autour des points
                    // d'apparition de la liste.
                    foreach (GameObject spawn in spawnPoints)
                    {
                        // Null entries are skipped; the first spawn point in array order with
                        // agent mesh within 10 m wins, so the result lies near that spawn point,
                        // not near the computed position.
                        if (spawn == null) continue;
                        if (NavMesh.SamplePosition(spawn.transform.position,
                                out navHit, 10f, agentFilter))
                        {
                            __result = navHit.position;
                            rescuedBy = "autre point d'apparition ("
                                + spawn.name + ")";
                            break;
                        }
                    }
                }
                // Reached only when the position was off the agent's mesh, whether or not a new
                // spot was found.
                if (_told++ < 10)
                {
                    Plugin.Log.LogInfo(
                        "Apparition dehors de « " + enemyType.enemyName
                        + " » (profil d'agent " + agentFilter.agentTypeID
                        + ", sol du profil par défaut à 1 m : " + genericSampleOk
                        + ") : position " + vanilla.ToString("F1")
                        + " hors du sol de navigation pour ce monstre ; "
                        + (rescuedBy != null
                            ? "placé sur le " + rescuedBy + " " + __result.ToString("F1")
                            : "aucun sol trouvé, position gardée")
                        + " (avant : « Failed to create agent », monstre immobile).");
                }
            }
            catch (Exception ex)
            {
                // Same counter as the info log, so warnings and info lines share the ten-line
                // budget.
                if (_told++ < 10)
                    Plugin.Log.LogWarning("OutsideSpawnOffNavMeshFix : " + ex.Message);
            }
        }
    }

    // DawnLib dérive la clé d'un objet, d'un monstre ou d'un meuble de son nom :
    // deux homonymes se disputent la même clé. Le doublon reçoit, le temps de
    // l'enregistrement par DawnLib (Prefix et Finalizer autour de ses méthodes),
    // un nom « nom (2) » (ou « nom (butin) » pour un butin) qui lui donne sa
    // propre clé ; son nom d'origine est rendu ensuite. Quand le doublon est un
    // objet du magasin, c'est l'autre exemplaire qui est renommé.
    //
    // LunarConfig retrouve chaque monstre ou objet par son nom : les noms d'un
    // doublon qui y désignent sa nouvelle clé sont rendus à la clé de l'original.
    internal static class DawnDuplicateKeyFix
    {
        /// <summary>
        /// Everything one registration kind needs: the members KeyOf calls to rebuild a DawnLib
        /// key, plus delegates that list candidates, read and write their names, and tell which
        /// entries to ignore, which claim a key and which must keep their name.
        /// </summary>
        private sealed class Kind
        {
            /// <summary>
            /// Also compared against the text in LunarPostfix ("monstre" or "objet"), so the two
            /// must stay identical.
            /// </summary>
            internal string Label;
            internal MethodInfo ByReflection;
            internal MethodInfo LethalLibTry;
            /// <summary>
            /// Null for unlockables and whenever the LethalLevelLoader compat type or method is
            /// absent; KeyOf then skips that step.
            /// </summary>
            internal MethodInfo LllTry;
            internal FieldInfo RegistryField;
            /// <summary>
            /// NamespacedKey&lt;TInfo&gt;.From(string, string), closed over the kind's info type
            /// inside Hook.
            /// </summary>
            internal MethodInfo From;
            internal Func<IEnumerable> Objects;
            internal Func<object, string> GetName;
            internal Action<object, string> SetName;
            internal Func<object, bool> Skipped;
            internal Func<object, bool> Registered;
            internal Func<object, bool> Excluded;
            internal Func<object, string> Suffix;
        }

        // Un doublon renommé, avec ses noms, pour les tables de LunarConfig.
        private sealed class Dup
        {
            internal string Label;
            internal string NewKey;
            internal string OrigKey;
            /// <summary>
            /// The name before renaming, plus an alias from AliasOf when one exists; LunarPostfix
            /// tries each of them.
            /// </summary>
            internal List<string> Aliases = new List<string>();
        }

        /// <summary>
        /// Keyed by the patched method, so the single shared Prefix can tell which kind it is
        /// running for.
        /// </summary>
        private static readonly Dictionary<MethodBase, Kind> Kinds =
            new Dictionary<MethodBase, Kind>();
        /// <summary>
        /// Entries renamed during the current registration, with their earlier names; Prefix clears
        /// it at the start and Restore empties it.
        /// </summary>
        private static readonly List<KeyValuePair<object, string>> Renamed =
            new List<KeyValuePair<object, string>>();
        /// <summary>
        /// Never cleared, so duplicates from every registration remain available to LunarPostfix
        /// whenever LunarConfig runs.
        /// </summary>
        private static readonly List<Dup> Dups = new List<Dup>();
        private static PropertyInfo _dawnInfo;
        private static MethodInfo _normalize;
        private static PropertyInfo _llEnabled;
        private static PropertyInfo _lllEnabled;
        /// <summary>
        /// Set by Prefix, read by Restore and Finalizer, then reset to null by Finalizer.
        /// </summary>
        private static Kind _current;
        /// <summary>
        /// Caps the per-duplicate info lines at sixty across all kinds.
        /// </summary>
        private static int _logged;
        private static MethodInfo _lunarClean;
        private static MethodInfo _lunarUuid;
        private static FieldInfo _lunarEnemies;
        private static FieldInfo _lunarItems;

        internal static bool Apply(Harmony h)
        {
            // All these types except the LethalLevelLoader compat are required; if any is missing,
            // nothing is patched.
            Type iface = TypeIndex.Find("Dawn.Interfaces.IDawnObject");
            Type nkRaw = TypeIndex.Find("Dawn.NamespacedKey");
            Type nkGen = TypeIndex.Find("Dawn.NamespacedKey`1");
            Type content = TypeIndex.Find("Dawn.LethalContent");
            Type llCompat = TypeIndex.Find("Dawn.Internal.LethalLibCompat");
            Type lllCompat = TypeIndex.Find("Dawn.Internal.LethalLevelLoaderCompat");
            if (iface == null || nkRaw == null || nkGen == null || content == null
                || llCompat == null) return false;

            // A non-null DawnInfo on an object means it already has its registration, and Prefix
            // skips it.
            _dawnInfo = iface.GetProperty("DawnInfo");
            _normalize = AccessTools.Method(nkRaw, "NormalizeStringForNamespacedKey",
                new[] { typeof(string), typeof(bool) });
            _llEnabled = AccessTools.Property(llCompat, "Enabled");
            _lllEnabled = lllCompat != null
                ? AccessTools.Property(lllCompat, "Enabled")
                : null;
            if (_dawnInfo == null || _normalize == null || _llEnabled == null)
                return false;

            // The TryGet... methods return the mod name through an out string, which reflection
            // describes as string&.
            Type stringByRef = typeof(string).MakeByRefType();
            int hooked = 0;

            Type itemHandler = TypeIndex.Find("Dawn.ItemRegistrationHandler");
            // Items claim a key only when they have a spawnPrefab, shop items keep their name, and
            // scrap gets the "butin" marker.
            var items = new Kind
            {
                Label = "objet",
                ByReflection = Method(TypeIndex.Find("Dawn.ItemKeys"),
                    "GetByReflection", typeof(string)),
                LethalLibTry = AccessTools.Method(llCompat, "TryGetItemFromLethalLib",
                    new[] { typeof(Item), stringByRef }),
                LllTry = Method(lllCompat, "TryGetExtendedItemModName",
                    typeof(Item), stringByRef),
                RegistryField = AccessTools.Field(content, "Items"),
                Objects = () => StartOfRound.Instance != null
                    && StartOfRound.Instance.allItemsList != null
                    ? StartOfRound.Instance.allItemsList.itemsList : null,
                GetName = o => ((Item)o).itemName,
                SetName = (o, n) => ((Item)o).itemName = n,
                Skipped = o => false,
                Registered = o => ((Item)o).spawnPrefab != null,
                Excluded = o => IsShopItem((Item)o),
                Suffix = o => ((Item)o).isScrap ? "butin" : null
            };
            // Counted only when Hook found every member it needs and the patch was installed.
            if (Hook(h,
                Method(itemHandler, "FreezeItemContent", Type.EmptyTypes), items,
                nkGen, TypeIndex.Find("Dawn.DawnItemInfo"))) hooked++;

            Type enemyHandler = TypeIndex.Find("Dawn.EnemyRegistrationHandler");
            // The enemy list comes from a private static field; without it, enemy registration is
            // not hooked at all.
            FieldInfo enemyList = enemyHandler != null
                ? AccessTools.Field(enemyHandler, "_networkPrefabEnemyTypes")
                : null;
            var enemies = new Kind
            {
                Label = "monstre",
                ByReflection = Method(TypeIndex.Find("Dawn.EnemyKeys"),
                    "GetByReflection", typeof(string)),
                LethalLibTry = AccessTools.Method(llCompat, "TryGetEnemyTypeFromLethalLib",
                    new[] { typeof(EnemyType), stringByRef }),
                LllTry = Method(lllCompat, "TryGetExtendedEnemyTypeModName",
                    typeof(EnemyType), stringByRef),
                RegistryField = AccessTools.Field(content, "Enemies"),
                Objects = () => enemyList != null
                    ? enemyList.GetValue(null) as IEnumerable : null,
                GetName = o => ((EnemyType)o).enemyName,
                SetName = (o, n) => ((EnemyType)o).enemyName = n,
                Skipped = o => ((EnemyType)o).enemyPrefab == null,
                Registered = o => true,
                Excluded = o => false,
                Suffix = o => null
            };
            if (enemyList != null && Hook(h,
                Method(enemyHandler, "RegisterEnemies", Type.EmptyTypes), enemies,
                nkGen, TypeIndex.Find("Dawn.DawnEnemyInfo"))) hooked++;

            // LunarConfig : ses tables de noms sont corrigées après InitEnemies
            // et InitItems.
            Type lunarCentral = TypeIndex.Find("LunarConfig.Objects.Config.LunarCentral");
            // All six members must resolve; one postfix serves both methods and tells them apart
            // by method name.
            if (lunarCentral != null)
            {
                _lunarClean = AccessTools.Method(lunarCentral, "CleanString", new[] { typeof(string) });
                _lunarUuid = AccessTools.Method(lunarCentral, "UUIDify", new[] { typeof(string) });
                _lunarEnemies = AccessTools.Field(lunarCentral, "enemies");
                _lunarItems = AccessTools.Field(lunarCentral, "items");
                MethodInfo initE = AccessTools.Method(lunarCentral, "InitEnemies", Type.EmptyTypes);
                MethodInfo initI = AccessTools.Method(lunarCentral, "InitItems", Type.EmptyTypes);
                if (_lunarClean != null && _lunarUuid != null && _lunarEnemies != null
                    && _lunarItems != null && initE != null && initI != null)
                {
                    var post = new HarmonyMethod(typeof(DawnDuplicateKeyFix), nameof(LunarPostfix));
                    h.Patch(initE, postfix: post);
                    h.Patch(initI, postfix: post);
                }
                else
                    Plugin.Log.LogWarning("DawnLib, doublons de clé : LunarConfig présent mais sa"
                        + " table des noms est introuvable : noms partagés non vérifiés.");
            }

            Type unlockableHandler = TypeIndex.Find("Dawn.UnlockableRegistrationHandler");
            // Unlockables have no LethalLevelLoader lookup and never keep their name, so KeyOf
            // goes from reflection straight to LethalLib.
            var unlockables = new Kind
            {
                Label = "meuble",
                ByReflection = Method(TypeIndex.Find("Dawn.UnlockableItemKeys"),
                    "GetByReflection", typeof(string)),
                LethalLibTry = AccessTools.Method(llCompat, "TryGetUnlockableItemFromLethalLib",
                    new[] { typeof(UnlockableItem), stringByRef }),
                LllTry = null,
                RegistryField = AccessTools.Field(content, "Unlockables"),
                Objects = () => StartOfRound.Instance != null
                    && StartOfRound.Instance.unlockablesList != null
                    ? StartOfRound.Instance.unlockablesList.unlockables : null,
                GetName = o => ((UnlockableItem)o).unlockableName,
                SetName = (o, n) => ((UnlockableItem)o).unlockableName = n,
                Skipped = o => ((UnlockableItem)o).unlockableType == 753,
                Registered = o => true,
                Excluded = o => false,
                Suffix = o => null
            };
            if (Hook(h,
                Method(unlockableHandler, "FreezeShipUnlockables", Type.EmptyTypes),
                unlockables, nkGen, TypeIndex.Find("Dawn.DawnUnlockableItemInfo"))) hooked++;

            // Three registrations can be hooked; any one of them counts as success for the caller.
            if (hooked < 3)
                Plugin.Log.LogWarning("DawnLib, doublons de clé : " + hooked
                    + " enregistrement(s) sur 3 surveillé(s) (version de DawnLib"
                    + " différente ?).");
            return hooked > 0;
        }

        /// <summary>
        /// Returns null for a null type instead of throwing, so optional types simply leave members
        /// unresolved.
        /// </summary>
        private static MethodInfo Method(Type t, string name, params Type[] args)
            => t != null ? AccessTools.Method(t, name, args) : null;

        /// <summary>
        /// LllTry is the only optional member. The finalizer runs even when the target throws, so
        /// names changed by Prefix are always restored.
        /// </summary>
        private static bool Hook(Harmony h, MethodInfo target, Kind k,
            Type nkGeneric, Type infoType)
        {
            if (target == null || infoType == null || k.ByReflection == null
                || k.LethalLibTry == null || k.RegistryField == null) return false;
            k.From = AccessTools.Method(nkGeneric.MakeGenericType(infoType),
                "From", new[] { typeof(string), typeof(string) });
            if (k.From == null) return false;
            Kinds[target] = k;
            h.Patch(target,
                prefix: new HarmonyMethod(typeof(DawnDuplicateKeyFix), nameof(Prefix)),
                finalizer: new HarmonyMethod(typeof(DawnDuplicateKeyFix), nameof(Finalizer)));
            return true;
        }

        // Objet en vente au terminal.
        private static bool IsShopItem(Item item)
        {
            // The loop runs at most once, since t becomes null after the first pass; it acts as a
            // block that break can leave when the list is missing.
            for (Terminal t = UnityEngine.Object.FindObjectOfType<Terminal>();
                t != null; t = null)
            {
                var buyable = t.buyableItemsList;
                if (buyable == null) break;
                for (int i = 0; i < buyable.Length; i++)
                    if (buyable[i] == item) return true;
            }
            return false;
        }

        /// <summary>
        /// Any reflection failure counts as having no DawnInfo, so the object is still checked.
        /// </summary>
        private static object InfoOf(object o)
        {
            try { return _dawnInfo.GetValue(o, null); }
            catch { return null; }
        }

        // Clé de l'objet sous ce nom, telle que DawnLib la calcule.
        private static string KeyOf(Kind k, object o, string name)
        {
            string normalized = (string)_normalize.Invoke(null, new object[] { name, true });
            object key = k.ByReflection.Invoke(null, new object[] { normalized });
            bool llUsable = (bool)_llEnabled.GetValue(null, null);
            bool resolved = false;
            if (key == null && llUsable)
            {
                // After Invoke, the second slot holds the out parameter, the mod name.
                object[] args = { o, null };
                if ((bool)k.LethalLibTry.Invoke(null, args))
                {
                    key = k.From.Invoke(null, new object[] { (string)args[1], name });
                    resolved = true;
                }
            }
            if (key == null && !resolved && k.LllTry != null && _lllEnabled != null
                && (bool)_lllEnabled.GetValue(null, null))
            {
                object[] args = { o, null };
                if ((bool)k.LllTry.Invoke(null, args))
                    key = k.From.Invoke(null, new object[] { (string)args[1], name });
            }
            if (key == null) key = k.From.Invoke(null, new object[] { "unknown_lib", name });
            return key.ToString();
        }

        // Clés déjà présentes au registre.
        private static HashSet<string> RegisteredKeys(object registry)
        {
            // Ordinal comparison, so only exact key strings match what KeyOf returns; a registry
            // that isn't enumerable gives an empty set.
            var keys = new HashSet<string>(StringComparer.Ordinal);
            var enumerable = registry as IEnumerable;
            if (enumerable == null) return keys;
            foreach (object info in enumerable)
            {
                object key = info?.GetType().GetProperty("Key")?.GetValue(info, null);
                if (key != null) keys.Add(key.ToString());
            }
            return keys;
        }

        /// <summary>
        /// Renames stay in place while the patched method runs, which is why DawnLib sees the new
        /// names and derives new keys from them.
        /// </summary>
        private static void Prefix(MethodBase __originalMethod)
        {
            Renamed.Clear();
            _current = null;
            if (__originalMethod == null || !Kinds.TryGetValue(__originalMethod, out Kind k))
                return;
            _current = k;
            try
            {
                object registry = k.RegistryField.GetValue(null);
                PropertyInfo frozen = registry != null ? registry.GetType().GetProperty("IsFrozen") : null;
                // A frozen registry leaves names unchanged, but _current stays set, so Finalizer
                // still clears it.
                if (registry == null || (frozen != null && (bool)frozen.GetValue(registry, null)))
                    return;
                IEnumerable objects = k.Objects();
                if (objects == null) return;

                HashSet<string> registered = RegisteredKeys(registry);
                var seen = new Dictionary<string, object>(StringComparer.Ordinal);
                int checked_ = 0, collisions = 0;
                foreach (var o in objects)
                {
                    // The cast makes the comparison use Unity's equality, so destroyed objects and
                    // non-Unity objects are both skipped.
                    if (o == null || o as UnityEngine.Object == null) continue;
                    // Entries that already have DawnInfo are not part of this registration.
                    if (k.Skipped(o) || InfoOf(o) != null) continue;
                    string name = k.GetName(o);
                    if (name == null) continue;
                    ++checked_;

                    string key = KeyOf(k, o, name);
                    // Only entries that Registered accepts reserve a key in seen; an unregistered
                    // item with a fresh key reserves nothing, so a later namesake takes the key
                    // without a collision.
                    if (!registered.Contains(key) && !seen.ContainsKey(key))
                    {
                        // La clé n'est prise ni au registre ni dans cette liste :
                        // l'objet est l'original.
                        if (k.Registered(o)) seen[key] = o;
                        continue;
                    }
                    // Counted even when no free name is found below and nothing is changed.
                    ++collisions;
                    object orig = o;

                    // Un objet du magasin garde la clé : c'est l'exemplaire qui
                    // la tenait qui est renommé.
                    if (k.Excluded(o))
                    {
                        if (!seen.TryGetValue(key, out object holder) || holder == null
                            || k.Excluded(holder))
                        {
                            Plugin.Log.LogWarning("DawnLib, doublon de clé : " + k.Label + " « "
                                + name + " » est un objet du magasin et sa clé « " + key
                                + " » est déjà prise hors de cette liste : laissé tel quel.");
                            continue;
                        }
                        orig = holder;
                        seen[key] = o;
                    }

                    // The marker base comes from the entry that will actually be renamed.
                    string suffix = k.Suffix(orig);
                    string newName = null, newKey = null;
                    // Tries n from 2 to 49. Without a suffix: "Lamp (2)", "Lamp (3)"; with
                    // "butin": "Lamp (butin)", "Lamp (butin 2)", "Lamp (butin 3)". The first
                    // candidate whose key is free in both the registry and seen is kept.
                    for (int n = 2; n < 50 && newName == null; ++n)
                    {
                        string marker = suffix == null ? n.ToString()
                            : n == 2 ? suffix : suffix + " " + (n - 1).ToString();
                        string nn = name + " (" + marker + ")";
                        string nk = KeyOf(k, orig, nn);
                        if (!registered.Contains(nk) && !seen.ContainsKey(nk))
                            { newName = nn; newKey = nk; }
                    }
                    if (newName != null)
                    {
                        // Writes the name field of the game object itself; DawnLib then reads this
                        // name during registration.
                        k.SetName(orig, newName);
                        // Recorded right after the write, so Restore can undo every rename, even
                        // one followed by an exception.
                        Renamed.Add(new KeyValuePair<object, string>(orig, name));
                        var dup = new Dup { Label = k.Label, NewKey = newKey, OrigKey = key };
                        dup.Aliases.Add(name);
                        string alias = AliasOf(orig);
                        if (!string.IsNullOrEmpty(alias)) dup.Aliases.Add(alias);
                        Dups.Add(dup);
                        // Reserves the new key so a third namesake cannot pick the same candidate.
                        if (k.Registered(orig)) seen[newKey] = orig;
                        if (_logged++ < 60) Plugin.Log.LogInfo("DawnLib, doublon de clé : " + k.Label + " « "
                            + name + " » (" + ((UnityEngine.Object)orig).name
                            + ") tombait sur la clé « " + key + " » d'un autre"
                            + (orig != o ? " (l'objet du magasin la garde)" : "")
                            + " : rangé sous sa propre clé « " + newKey + " ».");
                    }
                }
                Plugin.Log.LogInfo("DawnLib, doublons de clé (" + k.Label + "s) : " + checked_
                    + " à enregistrer, " + registered.Count + " clé(s) déjà au registre, "
                    + collisions + " collision(s).");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("DawnLib, doublons de clé : calcul impossible, rien n'est"
                    + " changé.\n" + ex);
                // Names already changed are put back, so registration proceeds with unchanged
                // names.
                Restore();
            }
        }

        // Autre nom du contenu : headerText du scan d'un monstre, nom de
        // l'asset d'un objet.
        private static string AliasOf(object o)
        {
            try
            {
                if (o is EnemyType e)
                {
                    ScanNodeProperties scan = e.enemyPrefab != null
                        ? e.enemyPrefab.GetComponentInChildren<ScanNodeProperties>() : null;
                    return scan != null ? scan.headerText : null;
                }
                if (o is Item item) return item.name;
            }
            catch { }
            return null;
        }

        // Après InitEnemies et InitItems de LunarConfig : un nom nettoyé qui
        // désigne la clé d'un doublon renommé est rendu à la clé de l'original.
        private static void LunarPostfix(MethodBase __originalMethod)
        {
            try
            {
                // The patched method's name picks the table and the label to match against
                // Dup.Label.
                bool enemies = __originalMethod.Name == "InitEnemies";
                string want = enemies ? "monstre" : "objet";
                var table = (enemies ? _lunarEnemies : _lunarItems)
                    .GetValue(null) as IDictionary;
                if (table == null) return;
                int rescued = 0;
                foreach (Dup d in Dups)
                {
                    if (d.Label != want) continue;
                    string newId = (string)_lunarUuid.Invoke(null,
                        new object[] { d.NewKey });
                    string origId = (string)_lunarUuid.Invoke(null,
                        new object[] { d.OrigKey });
                    foreach (string alias in d.Aliases)
                    {
                        string cleaned = (string)_lunarClean.Invoke(null,
                            new object[] { alias });
                        // Only string values equal to the duplicate's id are rewritten; missing or
                        // differently mapped names are left unchanged.
                        if (cleaned == null || !table.Contains(cleaned)
                            || !(table[cleaned] is string)
                            || (string)table[cleaned] != newId) continue;
                        table[cleaned] = origId;
                        if (rescued++ < 20)
                            Plugin.Log.LogInfo("LunarConfig : le nom « " + alias
                                + " » désignait le doublon « " + d.NewKey
                                + " » : rendu à l'original « " + d.OrigKey
                                + " » (avant : ses réglages par lune allaient au"
                                + " doublon, ex. Rolling Giant de jour dans les"
                                + " listes de l'intérieur).");
                    }
                }
                Plugin.Log.LogInfo("LunarConfig, noms partagés (" + want + "s) : "
                    + rescued + " rendu(s) à l'original.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("DawnLib, doublons de clé : vérification des noms"
                    + " de LunarConfig impossible : " + ex.Message);
            }
        }

        /// <summary>
        /// Restores names in the order they were recorded and ignores errors on single entries;
        /// without a current kind there is no setter to call, and the list is only cleared.
        /// </summary>
        private static void Restore()
        {
            if (_current != null)
                foreach (var p in Renamed)
                    try { _current.SetName(p.Key, p.Value); } catch { }
            Renamed.Clear();
        }

        /// <summary>
        /// Runs after the patched method whether or not it threw; returning __exception passes it
        /// on unchanged, or null when there was none.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            // Read before Restore empties the list.
            int n = Renamed.Count;
            string label = _current != null ? _current.Label : "?";
            Restore();
            if (n > 0) Plugin.Log.LogInfo("DawnLib, doublons de clé : " + n + " " + label
                + "(s) rangé(s) sous leur propre clé, noms rendus.");
            _current = null;
            return __exception;
        }
    }

    // Les salles créées en tâche de fond (LethalPerformance) portent le nom
    // « <nom> (Clone) » ; on leur rend le nom du jeu de base « <nom>(Clone) ».
    internal static class TileCloneNameFix
    {
        // Le suffixe posé par la création en tâche de fond et celui du jeu.
        private const string AsyncSuffix = " (Clone)";
        /// <summary>
        /// Example: a tile named "Room (Clone)" becomes "Room(Clone)".
        /// </summary>
        private const string GameSuffix = "(Clone)";

        /// <summary>
        /// Counts renames for the floor being generated; NewFloor reports and resets it.
        /// </summary>
        private static int _renamed;
        /// <summary>
        /// Only the first rename in the whole session is logged in detail.
        /// </summary>
        private static bool _said;

        /// <summary>
        /// SpawnTile is required; if GenerateNewFloor is missing, tiles are still renamed, but the
        /// per-floor count is never reported or reset.
        /// </summary>
        internal static bool Apply(Harmony h)
        {
            Type source = TypeIndex.Find("DunGen.Generation.TileInstanceSource");
            Type tile = TypeIndex.Find("DunGen.Tile");
            if (source == null || tile == null) return false;
            MethodInfo spawn = AccessTools.Method(source, "SpawnTile",
                new[] { tile, typeof(Vector3), typeof(Quaternion) });
            MethodInfo gen = AccessTools.Method(typeof(RoundManager),
                "GenerateNewFloor");
            if (spawn == null) return false;
            h.Patch(spawn, postfix: new HarmonyMethod(typeof(TileCloneNameFix),
                "Postfix"));
            if (gen != null)
                h.Patch(gen, prefix: new HarmonyMethod(typeof(TileCloneNameFix),
                    "NewFloor"));
            return true;
        }

        // Rapporte et remet à zéro le décompte de l'intérieur précédent.
        private static void NewFloor()
        {
            // Runs as a prefix, so it reports the previous floor's total before the next floor
            // starts adding to it.
            if (_renamed > 0)
                Plugin.Log.LogInfo("Salles de l'intérieur précédent : " + _renamed
                    + " nom(s) « X" + AsyncSuffix + " » rendus en « X"
                    + GameSuffix + " » comme dans le jeu de base.");
            _renamed = 0;
        }

        /// <summary>
        /// Non-Component results are ignored; only names ending exactly in the async suffix change,
        /// so names already in the game's form stay as they are.
        /// </summary>
        private static void Postfix(object __result)
        {
            Component tileComponent = __result as Component;
            if (tileComponent == null) return;
            GameObject go = tileComponent.gameObject;
            string name = go.name;
            if (name == null || !name.EndsWith(AsyncSuffix,
                StringComparison.Ordinal)) return;
            go.name = name.Substring(0, name.Length - AsyncSuffix.Length)
                + GameSuffix;
            _renamed++;
            if (!_said)
            {
                _said = true;
                Plugin.Log.LogInfo("Salle créée en tâche de fond (LethalPerformance) : « " + name
                    + " » renommée « " + go.name + " », nom du jeu de base (Mask Fixes la retrouve).");
            }
        }
    }
}
