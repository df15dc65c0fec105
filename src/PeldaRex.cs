/*
 * Seven independent groups of Harmony patches, each with its own Apply(Harmony). Apply resolves
 * its targets by reflection, returns false without patching when a required target is missing, and
 * otherwise installs prefixes or postfixes. Some targets are game types such as RoundManager,
 * GrabbableObject, SandSpiderAI, StartOfRound and NetworkObject; others are mod types looked up by
 * full name through TypeIndex.Find. Each class keeps its state in static fields shared between its
 * prefix, its postfix and the coroutines they start, and Apply must run before the patched methods
 * fire because the field accessors are bound there. Several log lines are written only once per
 * process, guarded by static flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    // Hôte : les positions des meubles porteurs d'emplacements sont relevées avant SpawnScrapInLevel ;
    // un objet posé à une ancienne position de meuble est remis à la position actuelle de ce meuble.
    internal static class ShelfItemParentFix
    {
        /// <summary>
        /// Frame in which the last snapshot was taken; StartPrefix ignores Start calls more than 10
        /// frames later. -1 until the first spawn.
        /// </summary>
        private static int _snapFrame = -1;
        /// <summary>
        /// Maps each distinct spawnWithParent transform to its world position at snapshot time;
        /// null whenever no spawn window is open.
        /// </summary>
        private static Dictionary<Transform, Vector3> _snap;
        /// <summary>
        /// Per-spawn log counters: items moved, and the largest move in metres (0.0123 is logged as
        /// "12" mm).
        /// </summary>
        private static int _moved; private static float _maxGap;

        /// <summary>
        /// Both methods are checked before either patch is installed, so the snapshot and the
        /// correction are never installed apart.
        /// </summary>
        internal static bool Apply(Harmony h)
        {
            MethodInfo target = AccessTools.Method(typeof(RoundManager), "SpawnScrapInLevel");
            MethodInfo start = AccessTools.Method(typeof(GrabbableObject), "Start");
            if (target == null || start == null) return false;
            // As a prefix, the snapshot is taken before SpawnScrapInLevel places any scrap.
            h.Patch(target, prefix: new HarmonyMethod(typeof(ShelfItemParentFix), "SpawnPrefix"));
            HarmonyMethod hm = new HarmonyMethod(typeof(ShelfItemParentFix), "StartPrefix");
            // Priority.First, so the position is moved before default-priority prefixes on Start
            // see it.
            hm.priority = Priority.First;
            h.Patch(start, prefix: hm);
            return true;
        }

        private static void SpawnPrefix(RoundManager __instance)
        {
            try
            {
                // Runs only on the server; clients never open a window.
                if (__instance == null || !__instance.IsServer) return;
                Dictionary<Transform, Vector3> snap = new Dictionary<Transform, Vector3>();
                // Several spawn points can share one parent; ContainsKey keeps one entry per
                // transform. Without includeInactive, FindObjectsOfType returns only active
                // objects.
                foreach (RandomScrapSpawn rs in UnityEngine.Object.FindObjectsOfType<RandomScrapSpawn>())
                    if (rs != null && rs.spawnWithParent != null && !snap.ContainsKey(rs.spawnWithParent))
                        snap[rs.spawnWithParent] = rs.spawnWithParent.position;
                // Counters are reset here, so Report describes only this spawn.
                _snap = snap; _snapFrame = UnityEngine.Time.frameCount; _moved = 0; _maxGap = 0f;
                // The coroutine runs on the RoundManager, so Unity stops it if that object is
                // destroyed or disabled.
                __instance.StartCoroutine(Report());
            }
            catch (Exception) { _snap = null; }
        }

        /// <summary>
        /// Closes the window 3 s after the spawn by clearing _snap, then logs only if at least one
        /// item was moved.
        /// </summary>
        private static IEnumerator Report()
        {
            yield return new WaitForSeconds(3f);
            _snap = null;
            if (_moved > 0)
                Plugin.Log.LogInfo("Étagères (hôte) : " + _moved + " objet(s) remis sur leur emplacement de meuble avant d'y être rangés (l'animation du meuble l'avait déplacé de " + (_maxGap * 1000f).ToString("0") + " mm au plus) ; avant : pas rangés chez l'hôte, tombés plus bas qu'ils ne le sont chez les joueurs.");
        }

        private static void StartPrefix(GrabbableObject __instance)
        {
            try
            {
                // Example: snapshot at frame 500 and Start at frame 511 gives 511 - 500 = 11 > 10,
                // so the item is left alone. The 10-frame limit usually closes the window well
                // before Report's 3 s.
                if (_snap == null || __instance == null || UnityEngine.Time.frameCount - _snapFrame > 10) return;
                // Only items whose properties mark them as spawning on the ground are considered.
                if (__instance.itemProperties == null || !__instance.itemProperties.itemSpawnsOnGround) return;
                if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
                Vector3 p = __instance.transform.position;
                Transform found = null;
                // Unity's Vector3 == tolerates tiny differences. If the item matches any parent's
                // current position, it returns at once, even when an earlier parent matched its
                // old snapshot position.
                foreach (var kv in _snap)
                {
                    // Unity's null check also skips transforms destroyed since the snapshot.
                    if (kv.Key == null) continue;
                    if (kv.Key.position == p) return; // déjà au bon endroit
                    // Only the first parent whose snapshot position equals the item's position is
                    // kept.
                    if (found == null && kv.Value == p) found = kv.Key;
                }
                if (found == null) return;
                // Example: a parent that moved from y = 1.00 to y = 1.02 gives a gap of 0.02 m,
                // logged as 20 mm.
                _maxGap = Mathf.Max(_maxGap, Vector3.Distance(found.position, p));
                // The item is placed at the parent's current position; its rotation and parent are
                // not touched.
                __instance.transform.position = found.position;
                _moved++;
            }
            catch (Exception) { }
        }
    }

    // Emballage et suspension des corps par l'araignée : rien n'est fait quand aucun corps n'est tenu
    // dans ce jeu, et un corps lâché pendant l'emballage annule l'emballage.
    internal static class SpiderLocalCocoonFix
    {
        /// <summary>
        /// Accessors for private SandSpiderAI fields, bound once in Apply and called afterwards
        /// without further checks.
        /// </summary>
        private static AccessTools.FieldRef<SandSpiderAI, DeadBodyInfo> _held;
        private static AccessTools.FieldRef<SandSpiderAI, bool> _spooled;
        private static AccessTools.FieldRef<SandSpiderAI, bool> _spooling;
        private static AccessTools.FieldRef<SandSpiderAI, Coroutine> _routine;
        private static MethodInfo _cancel;
        private static bool _toldWrap, _toldHang, _toldDrop;

        internal static bool Apply(Harmony h)
        {
            MethodInfo spool = AccessTools.Method(typeof(SandSpiderAI), "turnBodyIntoWeb");
            MethodInfo hang = AccessTools.Method(typeof(SandSpiderAI), "HangBodyFromCeiling");
            _cancel = AccessTools.Method(typeof(SandSpiderAI), "CancelSpoolingBody");
            // The return type is checked because SpoolPrefix hands back its own IEnumerator in
            // place of the original's.
            if (spool == null || hang == null || _cancel == null || spool.ReturnType != typeof(IEnumerator)) return false;
            _held = AccessTools.FieldRefAccess<SandSpiderAI, DeadBodyInfo>("currentlyHeldBody");
            _spooled = AccessTools.FieldRefAccess<SandSpiderAI, bool>("spooledPlayerBody");
            _spooling = AccessTools.FieldRefAccess<SandSpiderAI, bool>("spoolingPlayerBody");
            _routine = AccessTools.FieldRefAccess<SandSpiderAI, Coroutine>("turnBodyIntoWebCoroutine");
            h.Patch(spool, prefix: new HarmonyMethod(typeof(SpiderLocalCocoonFix), "SpoolPrefix"));
            h.Patch(hang, prefix: new HarmonyMethod(typeof(SpiderLocalCocoonFix), "HangPrefix"));
            return true;
        }

        /// <summary>
        /// Returning false skips the original body; the caller receives Spool's iterator, which
        /// does nothing until it is enumerated, for example by StartCoroutine.
        /// </summary>
        private static bool SpoolPrefix(SandSpiderAI __instance, ref IEnumerator __result)
        {
            __result = Spool(__instance);
            return false;
        }
        private static IEnumerator Spool(SandSpiderAI s)
        {
            // With no held body, it waits one frame and clears the coroutine field, so the
            // spider's own code no longer sees a spool in progress.
            if (_held(s) == null)
            {
                if (!_toldWrap) { _toldWrap = true; Plugin.Log.LogInfo("Araignées (Arachnophilia) : emballage demandé sans corps tenu dans ce jeu (les faux corps du nid sont créés dans chaque jeu séparément) : rien à emballer ici (avant : « Sand Spider: Tried to wrap body but it could not be found. »)."); }
                yield return null;
                _routine(s) = null;
                yield break;
            }
            _spooling(s) = true;
            // The animation override and the two waits start together; the waits add up to 0.9 +
            // 3.105 = 4.005 s.
            s.overrideAnimation = 4.05f;
            s.creatureAnimator.SetTrigger("spool");
            s.creatureSFX.PlayOneShot(s.spoolPlayerSFX);
            yield return new WaitForSeconds(0.9f);
            // After the first wait the body must still be attached to mouthTarget; otherwise the
            // spool is cancelled before the mesh is changed.
            if (_held(s) == null || _held(s).attachedTo != s.mouthTarget) { Drop(s); yield break; }
            _held(s).ChangeMesh(s.playerBodyWebMesh, s.playerBodyWebMat);
            yield return new WaitForSeconds(3.105f);
            // The flags and coroutine field are set before the last check, so a Drop at that point
            // can reset a spool that has just completed.
            _spooled(s) = true;
            _spooling(s) = false;
            _routine(s) = null;
            if (_held(s) == null || _held(s).attachedTo != s.mouthTarget) Drop(s);
        }

        /// <summary>
        /// Clears the coroutine field first, then calls the game's CancelSpoolingBody. If that call
        /// throws, reflection wraps the error and the catch clears both flags directly instead.
        /// </summary>
        private static void Drop(SandSpiderAI s)
        {
            _routine(s) = null;
            try { _cancel.Invoke(s, null); }
            catch (Exception) { _spooled(s) = false; _spooling(s) = false; }
            if (!_toldDrop) { _toldDrop = true; Plugin.Log.LogInfo("Araignées : corps lâché pendant l'emballage : emballage annulé proprement (avant : NullReferenceException, et l'araignée restait « en train d'emballer » : elle ne blessait plus ce joueur)."); }
        }

        private static bool HangPrefix(SandSpiderAI __instance)
        {
            // The original runs on the owner, when a body is held, or on a null instance; only a
            // non-owner with no body skips it.
            if (__instance == null || __instance.IsOwner || _held(__instance) != null) return true;
            if (!_toldHang) { _toldHang = true; Plugin.Log.LogInfo("Araignées (Arachnophilia) : suspension demandée par l'araignée d'un autre jeu sans corps tenu dans celui-ci : rien à suspendre ici (avant : « Sand spider: Held body was null, couldn't hang up »)."); }
            return false;
        }
    }

    // Diagnostic : signale (quatre noms au plus) les objets réseau posés alors qu'ils contiennent d'autres objets réseau.
    internal static class NestedSpawnDiagnostic
    {
        /// <summary>
        /// Distinct object names already reported. After four names the prefix returns at once, and
        /// objects sharing a name are reported only once.
        /// </summary>
        private static readonly HashSet<string> _seen = new HashSet<string>();

        internal static bool Apply(Harmony h)
        {
            // SpawnInternal is preferred; Spawn(bool) is the fallback.
            MethodInfo target = AccessTools.Method(typeof(NetworkObject), "SpawnInternal")
                ?? AccessTools.Method(typeof(NetworkObject), "Spawn", new Type[] { typeof(bool) });
            if (target == null) return false;
            h.Patch(target, prefix: new HarmonyMethod(typeof(NestedSpawnDiagnostic), "Prefix"));
            return true;
        }

        private static void Prefix(NetworkObject __instance)
        {
            try
            {
                if (__instance == null || _seen.Count >= 4) return;
                // The result includes the object's own NetworkObject, so a length of 1 means
                // nothing is nested. Inactive children are included.
                NetworkObject[] children = __instance.GetComponentsInChildren<NetworkObject>(true);
                if (children.Length <= 1) return;
                string key = __instance.name;
                if (!_seen.Add(key)) return;
                List<string> kids = new List<string>();
                foreach (NetworkObject c in children)
                    if (c != __instance && kids.Count < 5) kids.Add(c.name);
                Plugin.Log.LogWarning("Diagnostic (objet réseau posé avec des objets réseau imbriqués) : « " + AnimationSoundSourceFix.Path(__instance.transform) + " » contient " + (children.Length - 1) + " objet(s) réseau : " + string.Join(", ", kids) + ".");
            }
            catch (Exception) { }
        }
    }

    // LunarConfig : les règles d'intérieur et de météo des tables de monstres sont relevées avant
    // InitEnemyWeights et rendues ensuite, sauf pour les modules que LunarConfig configure lui-même.
    internal static class LunarConfigEnemyBonusFix
    {
        private static Type _centralType, _presetType, _moonRuleType, _interiorRuleType, _weatherRuleType;
        private static FieldInfo _weightsInitialized, _cfgDungeon, _cfgWeather;
        private static PropertyInfo _enemiesValues;
        private static object _registry;
        /// <summary>
        /// Non-moon rules per location table, keyed as built by Locations; filled by Prefix and
        /// read by Postfix.
        /// </summary>
        private static readonly Dictionary<string, List<object>> _saved = new Dictionary<string, List<object>>();
        /// <summary>
        /// Set once Postfix has run after initialization, so rules are restored at most once per
        /// process.
        /// </summary>
        private static bool _restored;

        internal static bool Apply(Harmony h)
        {
            _centralType = TypeIndex.Find("LunarConfig.Objects.Config.LunarCentral");
            Type lethalContentType = TypeIndex.Find("Dawn.LethalContent");
            _presetType = TypeIndex.Find("Dusk.Weights.SpawnWeightsPreset");
            _moonRuleType = TypeIndex.Find("Dusk.Weights.MoonRule");
            _interiorRuleType = TypeIndex.Find("Dusk.Weights.InteriorRule");
            _weatherRuleType = TypeIndex.Find("Dusk.Weights.WeatherRule");
            MethodInfo target = _centralType != null ? AccessTools.Method(_centralType, "InitEnemyWeights") : null;
            FieldInfo enemies = lethalContentType != null ? AccessTools.Field(lethalContentType, "Enemies") : null;
            // The interior and weather rule types are optional here; when missing, Postfix treats
            // every rule as neither kind and never skips it.
            if (target == null || enemies == null || _presetType == null || _moonRuleType == null) return false;
            _weightsInitialized = AccessTools.Field(_centralType, "enemyWeightsInitialized");
            _cfgDungeon = AccessTools.Field(_centralType, "configureDungeonInjection");
            _cfgWeather = AccessTools.Field(_centralType, "configureWeatherInjection");
            if (_weightsInitialized == null) return false;
            // The static Enemies registry is read once and cached; its Values are re-read on each
            // Locations pass.
            _registry = enemies.GetValue(null);
            _enemiesValues = _registry != null ? AccessTools.Property(_registry.GetType(), "Values") : null;
            if (_enemiesValues == null) return false;
            h.Patch(target, prefix: new HarmonyMethod(typeof(LunarConfigEnemyBonusFix), "Prefix"),
                    postfix: new HarmonyMethod(typeof(LunarConfigEnemyBonusFix), "Postfix"));
            return true;
        }

        /// <summary>
        /// For each enemy info, yields each non-null Inside, Outside and Daytime location. The key
        /// is name|location|identity hash, for example "Name|Inside|123", so two infos with the
        /// same enemy name still get separate keys unless their hashes coincide.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, object>> Locations()
        {
            IEnumerable values = _enemiesValues.GetValue(_registry, null) as IEnumerable; if (values == null) yield break;
            foreach (object info in values)
            {
                if (info == null) continue;
                EnemyType et = Traverse.Create(info).Property("EnemyType").GetValue() as EnemyType;
                // Falls back to the info's ToString when no EnemyType is found.
                string name = et != null ? et.enemyName : info.ToString();
                foreach (string prop in new string[] { "Inside", "Outside", "Daytime" })
                {
                    object loc = Traverse.Create(info).Property(prop).GetValue();
                    if (loc != null) yield return new KeyValuePair<string, object>(name + "|" + prop + "|" + RuntimeHelpers.GetHashCode(info), loc);
                }
            }
        }

        /// <summary>
        /// Follows Weights and then the private _providers list. It returns the first preset-typed
        /// instance field of the first SimpleWeightContextualProvider that has one, or null if any
        /// step is missing.
        /// </summary>
        private static object GlobalPreset(object locationInfo)
        {
            object weights = Traverse.Create(locationInfo).Property("Weights").GetValue(); if (weights == null) return null;
            IList providers = Traverse.Create(weights).Field("_providers").GetValue() as IList; if (providers == null) return null;
            foreach (object p in providers)
            {
                if (p == null || !p.GetType().Name.StartsWith("SimpleWeightContextualProvider")) continue;
                foreach (FieldInfo fi in p.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    object v = fi.GetValue(p);
                    if (v != null && _presetType.IsInstanceOfType(v)) return v;
                }
            }
            return null;
        }

        private static void Prefix()
        {
            try
            {
                // If the weights are already initialized, the earlier snapshot is kept and nothing
                // is re-read.
                if ((bool)_weightsInitialized.GetValue(null)) return; // deja passe : rien a sauver
                _saved.Clear();
                foreach (KeyValuePair<string, object> kv in Locations())
                {
                    object preset = GlobalPreset(kv.Value);
                    if (preset == null) continue;
                    IEnumerable rules = Traverse.Create(preset).Property("Rules").GetValue() as IEnumerable; if (rules == null) continue;
                    List<object> keep = new List<object>();
                    // Moon rules are never saved, so Postfix never re-adds them; a table holding
                    // only moon rules gets no entry.
                    foreach (object r in rules) { if (r != null && !_moonRuleType.IsInstanceOfType(r)) keep.Add(r); }
                    if (keep.Count > 0) _saved[kv.Key] = keep;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("LunarConfig : règles d'origine des monstres pas relevées (" + e.GetType().Name + " : " + e.Message + ")."); }
        }

        private static void Postfix()
        {
            try
            {
                // _restored is set before any work, so an exception part way through is not
                // retried on a later call.
                if (_restored || !(bool)_weightsInitialized.GetValue(null)) return;
                _restored = true;
                // A missing flag field counts as false, so the rules of that kind are restored.
                bool cfgI = _cfgDungeon != null && (bool)_cfgDungeon.GetValue(null);
                bool cfgW = _cfgWeather != null && (bool)_cfgWeather.GetValue(null);
                MethodInfo addRule = AccessTools.Method(_presetType, "AddRule");
                int tables = 0, rules = 0;
                HashSet<string> restored = new HashSet<string>(), restoredWeather = new HashSet<string>();
                foreach (KeyValuePair<string, object> kv in Locations())
                {
                    List<object> keep;
                    if (!_saved.TryGetValue(kv.Key, out keep)) continue;
                    object preset = GlobalPreset(kv.Value); if (preset == null) continue;
                    bool any = false;
                    foreach (object rule in keep)
                    {
                        bool interior = _interiorRuleType != null && _interiorRuleType.IsInstanceOfType(rule);
                        bool weather = _weatherRuleType != null && _weatherRuleType.IsInstanceOfType(rule);
                        // Skips the kinds that LunarConfig is set to configure itself.
                        if ((interior && cfgI) || (weather && cfgW)) continue;
                        // The current rules are re-read for each saved rule and compared by
                        // reference, so nothing already present, including a rule added earlier in
                        // this loop, is added twice.
                        IEnumerable rs = Traverse.Create(preset).Property("Rules").GetValue() as IEnumerable;
                        bool present = false;
                        if (rs != null) { foreach (object r in rs) { if (r == rule) { present = true; break; } } }
                        if (present) continue;
                        addRule.Invoke(preset, new object[] { rule });
                        rules++; any = true;
                        // The first key segment is the enemy name: "Name|Inside|123" gives "Name".
                        string monstre = kv.Key.Split('|')[0];
                        if (interior) restored.Add(monstre);
                        if (weather) restoredWeather.Add(monstre);
                    }
                    // Counts location tables that gained at least one rule, not enemies.
                    if (any) tables++;
                }
                Plugin.Log.LogInfo("LunarConfig : règles d'intérieur et de météo des mods rendues à " + tables + " table(s) de monstres (" + rules + " règle(s)) ; la liste par lune de l'équilibrage reste la base. Intérieur : " + Join(restored) + ". Météo : " + Join(restoredWeather) + ".");
            }
            catch (Exception e) { Plugin.Log.LogWarning("LunarConfig : règles d'origine des monstres pas rendues (" + e.GetType().Name + " : " + e.Message + ")."); }
        }

        /// <summary>
        /// Gives "aucun" when the set is empty; otherwise the names sorted case-insensitively and
        /// joined with commas.
        /// </summary>
        private static string Join(HashSet<string> s)
        {
            if (s.Count == 0) return "aucun";
            List<string> list = new List<string>(s); list.Sort(StringComparer.OrdinalIgnoreCase); return string.Join(", ", list.ToArray());
        }
    }

    // Joueur : un PlayerLoadedServerRpc demandé avant que StartOfRound soit posé sur le réseau est gardé
    // et envoyé une fois la partie posée, sauf si le jeu l'a renvoyé lui-même entre-temps.
    internal static class PlayerLoadedDeferFix
    {
        /// <summary>
        /// Per client id, the number of PlayerLoadedServerRpc calls let through while StartOfRound
        /// was spawned. A deferred send compares against this to detect a send made by the game
        /// itself.
        /// </summary>
        private static readonly Dictionary<ulong, int> _sentSpawned = new Dictionary<ulong, int>();
        private static MethodInfo _rpc;
        private static bool _told;

        internal static bool Apply(Harmony h)
        {
            _rpc = AccessTools.Method(typeof(StartOfRound), "PlayerLoadedServerRpc", new[] { typeof(ulong) });
            if (_rpc == null) return false;
            h.Patch(_rpc, prefix: new HarmonyMethod(typeof(PlayerLoadedDeferFix), "Prefix"));
            return true;
        }

        private static bool Prefix(StartOfRound __instance, ulong clientId)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                // Only a connected, listening client defers; on the server, or with no network,
                // the original runs unchanged.
                if (__instance == null || nm == null || !nm.IsListening || nm.IsServer) return true;
                // Example: a count of 2 becomes 3 and the call proceeds.
                if (__instance.IsSpawned) { _sentSpawned[clientId] = (_sentSpawned.TryGetValue(clientId, out int c) ? c : 0) + 1; return true; }
                int sentBefore; _sentSpawned.TryGetValue(clientId, out sentBefore);
                // The original is blocked, and the current count is passed so later sends can be
                // detected.
                __instance.StartCoroutine(SendWhenSpawned(__instance, clientId, sentBefore));
                return false;
            }
            catch (Exception) { return true; }
        }

        private static IEnumerator SendWhenSpawned(StartOfRound sor, ulong clientId, int sentBefore)
        {
            float waited = 0f;
            // attendre que la partie soit posée, 30 s au plus
            while (sor != null && !sor.IsSpawned && waited < 30f) { waited += Time.unscaledDeltaTime; yield return null; }
            // If the object is gone, or still not spawned after 30 s, it gives up without sending
            // or logging.
            if (sor == null || !sor.IsSpawned) yield break;
            // puis 5 s au plus, le temps que le jeu l'envoie lui-même
            int now = sentBefore;
            float w2 = 0f;
            // Example: with sentBefore 0, a call by the game raises the count to 1 and ends the
            // wait early.
            while (w2 < 5f) { _sentSpawned.TryGetValue(clientId, out now); if (now > sentBefore) break; w2 += Time.unscaledDeltaTime; yield return null; }
            bool already = now > sentBefore;
            // The call goes through the patched method, so Prefix runs again; StartOfRound is now
            // spawned, so the call is counted and let through.
            if (!already) _rpc.Invoke(sor, new object[] { clientId });
            if (!_told)
            {
                _told = true;
                // The delay shown covers only the wait for spawning, not the later 5 s grace.
                Plugin.Log.LogInfo("Arrivée : « chargement fini » (PlayerLoadedServerRpc) demandé avant que la partie soit posée chez ce joueur : " + (already ? "le jeu l'a renvoyé lui-même une fois la partie posée, le message gardé n'est pas envoyé (pas de double compte)" : "gardé et envoyé à l'hôte dès que la partie est posée (" + waited.ToString("0.0") + " s après)") + " ; avant : envoyé trop tôt, vers l'objet réseau n° 0, et perdu.");
            }
        }
    }

    // ImmersiveEntrance : quand le cadre de la porte d'une entrée intérieure n'est pas trouvé,
    // il est cherché plus bas dans la hiérarchie.
    internal static class ImmersiveEntranceDeepFrameFix
    {
        /// <summary>
        /// Candidate frame names, tried against each child in this order.
        /// </summary>
        private static readonly string[] Names = { "DoorFrame (1)", "DoorFrame", "WideDoorFrame (1)" };
        private static bool _told;

        internal static bool Apply(Harmony h)
        {
            Type helper = TypeIndex.Find("com.github.zehsteam.ImmersiveEntrance.Helpers.EntranceObjectsHelper");
            MethodInfo target = helper != null ? AccessTools.Method(helper, "GetDoorFrame") : null;
            if (target == null || target.ReturnType != typeof(GameObject)) return false;
            h.Patch(target, postfix: new HarmonyMethod(typeof(ImmersiveEntranceDeepFrameFix), "Postfix"));
            return true;
        }

        /// <summary>
        /// The parameter names must match the patched method's own. Only a null result on an
        /// entrance that is not the building entrance is searched again.
        /// </summary>
        private static void Postfix(EntranceTeleport entranceTeleport, Transform visualDoorsContainer, ref GameObject __result)
        {
            try
            {
                if (__result != null) return;
                if (entranceTeleport == null || entranceTeleport.isEntranceToBuilding) return;
                // Chercher le cadre jusqu'à 3 niveaux sous l'entrée, puis dans le conteneur visuel.
                Transform found = Search(entranceTeleport.transform, 0) ?? (visualDoorsContainer != null ? Search(visualDoorsContainer, 0) : null);
                if (found == null) return;
                __result = found.gameObject;
                if (!_told) { _told = true; Plugin.Log.LogInfo("ImmersiveEntrance : cadre de la porte intérieure « " + found.name + " » trouvé plus bas (sous « " + (found.parent != null ? found.parent.name : "?") + " ») ; avant : pas trouvé au premier niveau, pas de porte immersive côté intérieur (Liminal House)."); }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Checks all direct children first, then recurses into each child in turn, covering three
        /// levels. Example: t → A → B → "DoorFrame": depth 0 checks A, depth 1 checks B, depth 2
        /// finds DoorFrame. The first child matching any name wins, not the first name.
        /// </summary>
        private static Transform Search(Transform t, int depth)
        {
            // Depth 3 stops the descent, so levels deeper than three under the start are never
            // searched.
            if (depth >= 3) return null;
            foreach (Transform c in t) foreach (string n in Names) if (c.name == n) return c;
            foreach (Transform c in t) { Transform r = Search(c, depth + 1); if (r != null) return r; }
            return null;
        }
    }

    // Arachnophilia : après chaque attente de la pose du faux corps du nid, la suite est retenue
    // tant que l'araignée tient un corps, chasse ou est dehors.
    internal static class ArachnophiliaRealBodyGuard
    {
        private static AccessTools.FieldRef<SandSpiderAI, DeadBodyInfo> _held;
        private static int _waited;
        private static bool _told;

        internal static bool Apply(Harmony h)
        {
            Type upd = TypeIndex.Find("Arachnophilia.Patches.SandSpiderUpdatePatch");
            MethodInfo target = upd != null ? AccessTools.Method(upd, "InstantiateRagdoll") : null;
            if (target == null || target.ReturnType != typeof(IEnumerator)) return false;
            _held = AccessTools.FieldRefAccess<SandSpiderAI, DeadBodyInfo>("currentlyHeldBody");
            h.Patch(target, postfix: new HarmonyMethod(typeof(ArachnophiliaRealBodyGuard), "Postfix"));
            return true;
        }

        /// <summary>
        /// __0 binds the patched method's first argument by position. A null spider or result
        /// leaves the original enumerator unwrapped.
        /// </summary>
        private static void Postfix(SandSpiderAI __0, ref IEnumerator __result)
        {
            if (__0 != null && __result != null) __result = Guard(__result, __0);
        }

        private static bool Busy(SandSpiderAI s)
        {
            // Busy means holding a body, being in behaviour state 2, or being outside.
            return _held(s) != null || s.currentBehaviourStateIndex == 2 || s.isOutside;
        }

        private static bool SafeMoveNext(IEnumerator e)
        {
            // An exception inside the wrapped iterator ends it, instead of reaching the coroutine
            // runner.
            try { return e.MoveNext(); } catch (Exception) { return false; }
        }

        /// <summary>
        /// Passes every yielded value through unchanged. After each WaitForSeconds has elapsed, it
        /// holds the next step frame by frame while the spider is busy, and stops holding once the
        /// spider is dead or destroyed.
        /// </summary>
        private static IEnumerator Guard(IEnumerator inner, SandSpiderAI s)
        {
            while (true)
            {
                if (!SafeMoveNext(inner)) yield break;
                object cur = inner.Current;
                // The wait is yielded first, so the busy check happens only after the wait has
                // run.
                yield return cur;
                // Only WaitForSeconds yields trigger the hold; all other values resume the inner
                // iterator at once.
                if (!(cur is WaitForSeconds)) continue;
                if (s == null) continue;
                bool waited = false;
                while (s != null && !s.isEnemyDead && Busy(s))
                {
                    waited = true;
                    yield return null;
                }
                if (waited)
                {
                    _waited++;
                    if (!_told) { _told = true; Plugin.Log.LogInfo("Araignées (Arachnophilia) : faux corps du nid remis à plus tard, l'araignée tenait déjà un corps ou chassait ; avant : le vrai corps pouvait être remplacé par le faux et rester dans sa gueule chez un joueur, avec « Only the owner can invoke a ServerRpc… »."); }
                }
            }
        }
    }
}
