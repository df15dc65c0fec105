/*
 * Installs Harmony patches that each change the behaviour of one game, add-on or Netcode method.
 * Every class has an Apply(Harmony) that resolves its target types, methods and fields by
 * reflection, caches them in static fields, patches a prefix, postfix or transpiler, and returns
 * whether patching happened. The patch methods read those cached members later, so Apply has to
 * run before the patched code is called. A bool prefix returns true to let the original run and
 * false to skip it. Most patch bodies catch their own exceptions and fall back to the original,
 * and static counters cap how many log lines each class writes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using DunGen.Graph;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace PeldaRex
{
    /* ---------------------------------------------------------------------
     * 1. SCP-1507 : animation envoyée avant l'enregistrement réseau
     *
     * PlayAnimationClientRpc peut être appelé sur un flamant pas encore
     * enregistré par le réseau. Correctif : côté serveur, si le réseau
     * tourne, l'envoi attend l'enregistrement (10 s au plus) ; sinon rien ne
     * change.
     * ------------------------------------------------------------------- */
    internal static class Scp1507EarlyAnimationFix
    {
        /// <summary>
        /// Counts deferred animations across all instances; only the first three log, and the third
        /// appends the cap notice.
        /// </summary>
        private static int _deferred;

        /// <summary>
        /// Returns false without patching when the type or its (string, bool)
        /// PlayAnimationClientRpc overload cannot be resolved.
        /// </summary>
        internal static bool Apply(Harmony h)
        {
            Type t = TypeIndex.Find("SCP1507.SCP1507.Scp1507");
            if (t == null)
            {
                return false;
            }

            MethodInfo m = AccessTools.DeclaredMethod(t, "PlayAnimationClientRpc",
                new Type[] { typeof(string), typeof(bool) });
            if (m == null)
            {
                return false;
            }

            h.Patch(m, prefix: new HarmonyMethod(typeof(Scp1507EarlyAnimationFix), nameof(Prefix)));
            return true;
        }

        /// <summary>
        /// Harmony injects __instance and __originalMethod and binds animationName and value by
        /// name, so they must match the RPC's parameter names.
        /// </summary>
        private static bool Prefix(NetworkBehaviour __instance, MethodBase __originalMethod,
            string animationName, bool value)
        {
            try
            {
                // A spawned object sends normally; a null instance is left to the original.
                if (__instance == null || __instance.IsSpawned)
                {
                    return true;
                }

                var nm = NetworkManager.Singleton;
                // Deferral only happens on a listening server; elsewhere the original runs
                // unchanged.
                if (nm == null || !nm.IsListening || !nm.IsServer)
                {
                    return true;
                }

                // The coroutine runs on the same behaviour, so Unity stops it if that object is
                // destroyed or disabled.
                __instance.StartCoroutine(SendWhenSpawned(__instance, __originalMethod, animationName, value));
                // Pre-increment: deferrals 1, 2 and 3 log, and only the third adds the cap notice.
                if (++_deferred <= 3)
                {
                    Plugin.Log.LogInfo($"SCP-1507 : animation « {animationName} » d’un flamant pas encore " +
                                       $"enregistré gardée, envoyée dès son enregistrement" +
                                       (_deferred == 3 ? " ; message affiché 3 fois au plus." : "."));
                }

                return false;
            }
            catch
            {
                // Any exception lets the original call run rather than losing the animation.
                return true;
            }
        }

        private static IEnumerator SendWhenSpawned(NetworkBehaviour b, MethodBase rpc,
            string animationName, bool value)
        {
            // The deadline uses unscaled real time, so a time-scale change does not stretch the 10
            // s wait; the check repeats once per frame.
            float end = Time.realtimeSinceStartup + 10f;
            while (b != null && !b.IsSpawned && Time.realtimeSinceStartup < end)
            {
                yield return null;
            }

            // An object that was destroyed or is still not spawned at the deadline is dropped
            // without a log line.
            if (b == null || !b.IsSpawned)
            {
                yield break;
            }

            try
            {
                // Invoking through reflection re-enters the patched method; IsSpawned is now true,
                // so Prefix returns true and the original RPC body sends it.
                rpc.Invoke(b, new object[] { animationName, value });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("SCP-1507 : animation gardée non envoyée : " + e.GetBaseException().Message);
            }
        }
    }

    /* ---------------------------------------------------------------------
     * 2. InsanityMod / Diversity : tâches d'une partie dont le réseau est
     *    arrêté
     *
     * InsanityNetworkHandler.ReportLiveInsanity et StairsManager.OnDestroy
     * sont sautés quand le réseau est arrêté ou en cours d'arrêt. Sinon,
     * comportement d'origine inchangé.
     * ------------------------------------------------------------------- */
    internal static class NetworkStoppedGuardFix
    {
        /// <summary>
        /// Log counters, two lines at most each.
        /// </summary>
        private static int _insanity;
        private static int _stairs;

        /// <summary>
        /// Each target is optional; returns true when at least one of the two was patched.
        /// </summary>
        internal static bool Apply(Harmony h)
        {
            int done = 0;
            Type it = TypeIndex.Find("InsanityMod.Network.InsanityNetworkHandler");
            MethodInfo m1 = it != null ? AccessTools.DeclaredMethod(it, "ReportLiveInsanity") : null;
            if (m1 != null)
            {
                h.Patch(m1, prefix: new HarmonyMethod(typeof(NetworkStoppedGuardFix), nameof(InsanityPrefix)));
                done++;
            }

            Type stairs = TypeIndex.Find("DiversityRemastered.Misc.StairsManager");
            MethodInfo m2 = stairs != null ? AccessTools.DeclaredMethod(stairs, "OnDestroy") : null;
            if (m2 != null)
            {
                h.Patch(m2, prefix: new HarmonyMethod(typeof(NetworkStoppedGuardFix), nameof(StairsPrefix)));
                done++;
            }

            return done > 0;
        }

        /// <summary>
        /// Treats the network as stopped when there is no manager, it is not listening, it is
        /// shutting down, or its messaging or spawn manager is missing.
        /// </summary>
        private static bool Stopped()
        {
            var nm = NetworkManager.Singleton;
            return nm == null || !nm.IsListening || nm.ShutdownInProgress ||
                   nm.CustomMessagingManager == null || nm.SpawnManager == null;
        }

        /// <summary>
        /// Unlike StairsPrefix, a missing manager lets the original run; the call is skipped only
        /// when a manager exists and Stopped() holds.
        /// </summary>
        private static bool InsanityPrefix()
        {
            try
            {
                if (NetworkManager.Singleton == null || !Stopped())
                {
                    return true;
                }

                // Post-increment: logs while the counter is 0 or 1, so twice at most.
                if (_insanity++ < 2)
                {
                    Plugin.Log.LogInfo("InsanityMod : jauge de folie pas envoyée, le réseau est arrêté (partie" +
                                       " quittée).");
                }

                return false;
            }
            catch
            {
                // On any error the original runs.
                return true;
            }
        }

        private static bool StairsPrefix()
        {
            try
            {
                // Here a missing manager counts as stopped too, so OnDestroy is skipped then as
                // well.
                if (!Stopped())
                {
                    return true;
                }

                if (_stairs++ < 2)
                {
                    Plugin.Log.LogInfo("Diversity : escalier détruit après l’arrêt du réseau : son disque n’est" +
                                       " pas retiré à part (l’arrêt l’a déjà fait).");
                }

                return false;
            }
            catch
            {
                return true;
            }
        }
    }

    /* ---------------------------------------------------------------------
     * 3. JLL : tirage d'un événement aléatoire sur un objet hors réseau
     *
     * RandomizedEvent.RollEvent et RollPlayerEvent, sur une instance
     * synchronisée mais pas enregistrée par le réseau : le tirage pondéré
     * est fait sur place, avec une graine stable (graine de la carte, chemin
     * de l'objet, nombre de tirages déjà faits), puis TriggerEvent est
     * appelé. Objet enregistré : comportement d'origine.
     * ------------------------------------------------------------------- */
    internal static class JllRandomizedEventOfflineFix
    {
        /// <summary>
        /// Reflection handles set by Apply and read by Roll and WeightedPick; they stay null until
        /// Apply resolves them.
        /// </summary>
        private static MethodInfo _trigger;
        private static FieldInfo _events, _synced, _weight;
        /// <summary>
        /// Offline roll count per object instance ID, so repeated rolls on the same object get
        /// different seeds.
        /// </summary>
        private static readonly Dictionary<int, int> Rolls = new Dictionary<int, int>();
        private static int _count;

        internal static bool Apply(Harmony h)
        {
            Type evt = TypeIndex.Find("JLL.Components.RandomizedEvent");
            // WeightedEvent is a nested type, hence the '+' in its reflection name.
            Type weighted = TypeIndex.Find("JLL.Components.RandomizedEvent+WeightedEvent");
            if (evt == null || weighted == null)
            {
                return false;
            }

            _trigger = AccessTools.Method(evt, "TriggerEvent", new Type[] { typeof(int), typeof(int) });
            _events = AccessTools.Field(evt, "weightedEvents");
            _synced = AccessTools.Field(evt, "isNetworkSynced");
            _weight = AccessTools.Field(weighted, "Weight");
            // RollEvent must be the parameterless overload; RollPlayerEvent is resolved by name
            // alone.
            var mRoll = AccessTools.Method(evt, "RollEvent", Type.EmptyTypes);
            var mRollP = AccessTools.Method(evt, "RollPlayerEvent");
            // All six handles must resolve or nothing is patched.
            if (_trigger == null || _events == null || _synced == null || _weight == null ||
                mRoll == null || mRollP == null)
            {
                return false;
            }

            h.Patch(mRoll, prefix: new HarmonyMethod(typeof(JllRandomizedEventOfflineFix), nameof(PrefixRoll)));
            h.Patch(mRollP, prefix: new HarmonyMethod(typeof(JllRandomizedEventOfflineFix), nameof(PrefixRollPlayer)));
            return true;
        }

        private static bool PrefixRoll(NetworkBehaviour __instance)
        {
            // A plain roll passes -1 as the player index.
            return Roll(__instance, -1);
        }

        /// <summary>
        /// Converts the player into its index in allPlayerScripts; it stays -1 when there is no
        /// round, no player, or Array.IndexOf finds no match.
        /// </summary>
        private static bool PrefixRollPlayer(NetworkBehaviour __instance, PlayerControllerB player)
        {
            int playerId = -1;
            try
            {
                var ps = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
                if (ps != null && player != null)
                {
                    playerId = Array.IndexOf(ps, player);
                }
            }
            catch
            {
                // pas d'index : -1
            }

            return Roll(__instance, playerId);
        }

        /// <summary>
        /// Null, spawned and non-synced instances return true so the original roll runs; only
        /// synced but unspawned objects are rolled here.
        /// </summary>
        private static bool Roll(NetworkBehaviour inst, int playerId)
        {
            try
            {
                if (inst == null || inst.IsSpawned || !(bool)_synced.GetValue(inst))
                {
                    return true;
                }

                // weightedEvents is read as a plain Array so its element type need not be known at
                // compile time.
                var events = _events.GetValue(inst) as Array;
                if (events == null || events.Length == 0)
                {
                    // With no events the original is skipped and nothing is triggered.
                    return false;
                }

                int pick = 0;
                // With one event the pick is 0, and neither the roll count nor the random
                // generator is used.
                if (events.Length > 1)
                {
                    int key = inst.GetInstanceID();
                    // n is 0 for an object not yet in the table, so the first roll's count term
                    // adds nothing to the seed.
                    Rolls.TryGetValue(key, out int n);
                    Rolls[key] = n + 1;
                    // Same map seed, same hierarchy path and same roll count give the same seed
                    // and so the same pick; without a StartOfRound the map seed term is 0.
                    int seed = (StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) ^
                               StablePathHash(inst.transform) ^ (n * 7919);
                    pick = WeightedPick(new System.Random(seed), events);
                }

                // TriggerEvent gets the picked index and the player index; returning false then
                // skips the original roll.
                _trigger.Invoke(inst, new object[] { pick, playerId });
                if (_count++ < 5)
                {
                    Plugin.Log.LogInfo($"JLL : tirage de « {inst.name} » fait sur place (objet absent du réseau), " +
                                       $"événement {pick} déclenché.");
                }

                return false;
            }
            catch (Exception e)
            {
                // Any failure, including an isNetworkSynced value that is not a bool, is logged
                // and the original runs.
                Plugin.Log.LogWarning($"JLL (tirage hors réseau) : {e.GetType().Name} : {e.Message}");
                return true;
            }
        }

        /// <summary>
        /// Picks an index with probability proportional to its weight, counting negative weights as
        /// zero. Weights [2, 0, 3] give total 5; a draw of 3 becomes 1, stays 1, then reaches -2,
        /// so index 2; draws 0 and 1 give index 0, and a zero weight is never chosen.
        /// </summary>
        private static int WeightedPick(System.Random r, Array events)
        {
            int total = 0;
            foreach (object w in events)
            {
                total += Math.Max(0, (int)_weight.GetValue(w));
            }

            // When every weight is zero or negative, index 0 is returned.
            if (total <= 0)
            {
                return 0;
            }

            int v = r.Next(total);
            for (int i = 0; i < events.Length; i++)
            {
                v -= Math.Max(0, (int)_weight.GetValue(events.GetValue(i)));
                if (v < 0)
                {
                    return i;
                }
            }

            return events.Length - 1;
        }

        /// <summary>
        /// Hashes names from the object up to its root, with "(Clone)" removed so an instantiated
        /// copy hashes like an object with the same names and no suffix. A lone object named "ab":
        /// 17*31+97 = 624, then 624*31+98 = 19442.
        /// </summary>
        private static int StablePathHash(Transform t)
        {
            int h = 17;
            for (; t != null; t = t.parent)
            {
                string s = t.name.Replace("(Clone)", "");
                for (int i = 0; i < s.Length; i++)
                {
                    h = (h * 31) + s[i];
                }
            }

            return h;
        }
    }

    /* ---------------------------------------------------------------------
     * 4. Netcode : création d'un objet réseau à une position donnée
     *
     * NetworkSpawnManager.InstantiateNetworkPrefab avec une position : le
     * prefab est instancié directement à cette position (et à la rotation
     * donnée, sinon celle du prefab), NetworkManagerOwner et
     * PrefabGlobalObjectIdHash sont posés. En cas d'erreur, l'objet créé est
     * détruit et le chemin d'origine reprend.
     * ------------------------------------------------------------------- */
    internal static class NetcodeSpawnAtPositionFix
    {
        /// <summary>
        /// Non-public NetworkObject fields found by name; Apply fails if either is absent.
        /// </summary>
        private static FieldInfo _owner, _hash;
        private static int _count;

        internal static bool Apply(Harmony h)
        {
            _owner = AccessTools.Field(typeof(NetworkObject), "NetworkManagerOwner");
            _hash = AccessTools.Field(typeof(NetworkObject), "PrefabGlobalObjectIdHash");
            // Only the (GameObject, uint, Vector3?, Quaternion?) overload is patched.
            MethodInfo tgt = AccessTools.Method(typeof(NetworkSpawnManager), "InstantiateNetworkPrefab",
                new Type[] { typeof(GameObject), typeof(uint), typeof(Vector3?), typeof(Quaternion?) });
            if (_owner == null || _hash == null || tgt == null)
            {
                return false;
            }

            h.Patch(tgt, prefix: new HarmonyMethod(typeof(NetcodeSpawnAtPositionFix), nameof(Prefix)));
            return true;
        }

        /// <summary>
        /// Harmony binds the arguments by name; __result becomes the return value when Prefix
        /// returns false.
        /// </summary>
        private static bool Prefix(NetworkSpawnManager __instance, GameObject networkPrefab,
            uint prefabGlobalObjectIdHash, Vector3? position, Quaternion? rotation,
            ref NetworkObject __result)
        {
            // Without a position the original path runs.
            if (networkPrefab == null || !position.HasValue)
            {
                return true;
            }

            GameObject go = null;
            try
            {
                // Instantiating at the target pose means components that initialise inside
                // Instantiate already see the requested position; a missing rotation takes the
                // prefab root's.
                go = UnityEngine.Object.Instantiate(networkPrefab, position.Value,
                    rotation.HasValue ? rotation.Value : networkPrefab.transform.rotation);
                // If the root has no NetworkObject, no is null and the SetValue below throws,
                // which the catch turns into destroying the copy and running the original.
                var no = go.GetComponent<NetworkObject>();
                _owner.SetValue(no, __instance.NetworkManager);
                _hash.SetValue(no, prefabGlobalObjectIdHash);
                __result = no;
                // Logs only for prefabs with a NavMeshAgent anywhere below, inactive ones
                // included; _count counts log lines, not spawns, and stops at three.
                if (_count < 3 && networkPrefab.GetComponentInChildren<NavMeshAgent>(true) != null)
                {
                    _count++;
                    Plugin.Log.LogInfo($"Netcode : « {networkPrefab.name} » créé directement à sa place (son " +
                                       $"agent de déplacement trouve le maillage).");
                }

                return false;
            }
            catch (Exception e)
            {
                // The partly set up copy is destroyed before the original path creates its own.
                if (go != null)
                {
                    UnityEngine.Object.Destroy(go);
                }

                Plugin.Log.LogWarning($"Netcode (création à sa place) : {e.GetType().Name} : {e.Message}");
                return true;
            }
        }
    }

    /* ---------------------------------------------------------------------
     * 5. Netcode : messages différés « pour l'image suivante » jetés
     *
     * DeferredMessageManager.CleanupStaleTriggers jette les messages dont
     * l'échéance est dépassée. Avant ce nettoyage, l'échéance des messages
     * en OnNextFrame déjà dépassée est repoussée de SpawnTimeout (1 s à
     * défaut), pour qu'ils soient traités au lieu d'être jetés après une
     * image trop longue.
     * ------------------------------------------------------------------- */
    internal static class DeferredNextFrameKeepFix
    {
        /// <summary>
        /// m_Triggers maps a trigger type to an inner dictionary; m_NetworkManager supplies
        /// SpawnTimeout.
        /// </summary>
        private static FieldInfo _triggers, _manager;
        /// <summary>
        /// Boxed OnNextFrame value, used as the key into m_Triggers.
        /// </summary>
        private static object _nextFrame;
        private static FieldInfo _expiry;
        private static int _count;

        internal static bool Apply(Harmony h)
        {
            Assembly asm = typeof(NetworkManager).Assembly;
            // Internal Netcode types are looked up by full name in Netcode's own assembly, with
            // '+' for nested names.
            Type mgr = asm.GetType("Unity.Netcode.DeferredMessageManager");
            Type triggerType = asm.GetType("Unity.Netcode.IDeferredNetworkMessageManager+TriggerType");
            Type triggerInfo = asm.GetType("Unity.Netcode.DeferredMessageManager+TriggerInfo");
            if (mgr == null || triggerType == null || triggerInfo == null)
            {
                return false;
            }

            _triggers = AccessTools.Field(mgr, "m_Triggers");
            _manager = AccessTools.Field(mgr, "m_NetworkManager");
            _expiry = AccessTools.Field(triggerInfo, "Expiry");
            MethodInfo cleanup = AccessTools.Method(mgr, "CleanupStaleTriggers");
            if (_triggers == null || _manager == null || _expiry == null || cleanup == null)
            {
                return false;
            }

            // Parsing by name means the enum member's numeric value need not be known.
            _nextFrame = Enum.Parse(triggerType, "OnNextFrame");
            h.Patch(cleanup, prefix: new HarmonyMethod(typeof(DeferredNextFrameKeepFix), nameof(Prefix)));
            return true;
        }

        /// <summary>
        /// The prefix returns void, so the original cleanup always runs afterwards and sees the
        /// extended expiries.
        /// </summary>
        private static void Prefix(object __instance)
        {
            try
            {
                // Returns early when no OnNextFrame bucket exists; other trigger types are never
                // touched.
                var triggers = _triggers.GetValue(__instance) as IDictionary;
                if (triggers == null || !triggers.Contains(_nextFrame))
                {
                    return;
                }

                var byHash = triggers[_nextFrame] as IDictionary;
                if (byHash == null || byHash.Count == 0)
                {
                    return;
                }

                float now = Time.realtimeSinceStartup;
                var nm = _manager.GetValue(__instance) as NetworkManager;
                // Falls back to 1 s when the manager or its config is unavailable.
                float timeout = nm != null && nm.NetworkConfig != null ? nm.NetworkConfig.SpawnTimeout : 1f;
                // Keys are copied first because assigning byHash[k] while enumerating Keys would
                // invalidate the enumerator.
                var keys = new List<object>();
                foreach (object k in byHash.Keys)
                {
                    keys.Add(k);
                }

                foreach (object k in keys)
                {
                    object info = byHash[k];
                    // Written as !(expiry >= now) so a NaN expiry also counts as passed. With now
                    // 50.0, expiry 49.8 and timeout 1, the expiry becomes 51.0 and the cleanup
                    // that follows keeps the entry.
                    if (!((float)_expiry.GetValue(info) >= now))
                    {
                        _expiry.SetValue(info, now + timeout);
                        // Stored back so the change holds even if TriggerInfo is a value type,
                        // since the indexer then returns a boxed copy.
                        byHash[k] = info;
                        // One log line per extended entry, five in total at most.
                        if (_count++ < 5)
                        {
                            Plugin.Log.LogInfo($"Netcode : messages « pour l'image suivante » gardés malgré une " +
                                               $"image de plus de {timeout} s (gel) : ils seront traités à " +
                                               $"l'image suivante au lieu d'être jetés.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and the cleanup still runs unchanged.
                Plugin.Log.LogWarning($"Netcode (messages de l'image suivante) : {e.GetType().Name} : {e.Message}");
            }
        }
    }

    /* ---------------------------------------------------------------------
     * 6. Coffres de l'intérieur : emplacements en réserve
     *
     * Dans InteriorSupportSpawner.TrySelectCompanyStashes, l'appel à
     * Mathf.Min(visés, trouvés) est remplacé par KeepAll : tous les
     * emplacements trouvés sont gardés, ceux au-delà du nombre visé servant
     * de réserve si l'un d'eux est refusé à la pose.
     * ------------------------------------------------------------------- */
    internal static class StashAuthoredReserveFix
    {
        /// <summary>
        /// Number of Mathf.Min(int, int) calls replaced; Harmony runs the transpiler during Patch,
        /// so the count is ready when Apply checks it.
        /// </summary>
        private static int _count;

        internal static bool Apply(Harmony h)
        {
            Type t = TypeIndex.Find("Y4NGZCompany.Facility.Interior.InteriorSupportSpawner");
            if (t == null)
            {
                return false;
            }

            MethodInfo m = AccessTools.Method(t, "TrySelectCompanyStashes");
            if (m == null)
            {
                return false;
            }

            h.Patch(m, transpiler: new HarmonyMethod(typeof(StashAuthoredReserveFix), nameof(Transpiler)));
            // Reports success only when exactly one call was replaced.
            return _count == 1;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo min = AccessTools.Method(typeof(Mathf), "Min", new Type[] { typeof(int), typeof(int) });
            MethodInfo keep = AccessTools.Method(typeof(StashAuthoredReserveFix), nameof(KeepAll));
            foreach (CodeInstruction ci in instructions)
            {
                // Only the int overload matches, so float Min calls are left untouched.
                if (ci.Calls(min))
                {
                    _count++;
                    // KeepAll takes the same two ints in the same stack order, so only the call
                    // target changes; labels move so branches aimed at the old call land on the
                    // new one.
                    yield return new CodeInstruction(OpCodes.Call, keep).MoveLabelsFrom(ci);
                }
                else
                {
                    yield return ci;
                }
            }

            // Runs after every instruction has been yielded, so the count is final here.
            if (_count != 1)
            {
                Plugin.Log.LogWarning($"LethalCCTV coffres : {_count} appel(s) à Mathf.Min trouvé(s) au lieu " +
                                      $"d'un : code changé ?");
            }
        }

        /// <summary>
        /// Returns count in place of the minimum. Target 3, count 5 returns 5 and logs 3 chosen
        /// plus 2 in reserve; target 3, count 2 returns 2, as Min would.
        /// </summary>
        private static int KeepAll(int target, int count)
        {
            if (count > target)
            {
                Plugin.Log.LogInfo($"LethalCCTV coffres : {target} emplacement(s) choisi(s) + {count - target} " +
                                   $"en réserve si l'un d'eux est refusé à la pose.");
            }

            return count;
        }
    }

    /* ---------------------------------------------------------------------
     * 7. LategameUpgrades : valeur de butin changée après coup
     *
     * Après ScrapValueSyncer.SetScrapValue, l'objet (s'il a une valeur) est
     * passé au compteur de Buttery Fixes (ScrapTracker.Track).
     * ------------------------------------------------------------------- */
    internal static class LguScrapTrackFix
    {
        /// <summary>
        /// Track(GrabbableObject, bool), invoked with a null target, so it must be static.
        /// </summary>
        private static MethodInfo _track;
        private static int _count;

        internal static bool Apply(Harmony h)
        {
            Type syncer = TypeIndex.Find("MoreShipUpgrades.Misc.ScrapValueSyncer");
            Type tracker = TypeIndex.Find("ButteryFixes.Utility.ScrapTracker");
            if (syncer == null || tracker == null)
            {
                return false;
            }

            _track = AccessTools.Method(tracker, "Track", new Type[] { typeof(GrabbableObject), typeof(bool) });
            MethodInfo set = AccessTools.Method(syncer, "SetScrapValue", new Type[] { typeof(int) });
            if (_track == null || set == null)
            {
                return false;
            }

            h.Patch(set, postfix: new HarmonyMethod(typeof(LguScrapTrackFix), nameof(Postfix)));
            return true;
        }

        /// <summary>
        /// __instance is typed as Component so the syncer type is not needed at compile time; the
        /// GrabbableObject is taken from the same GameObject.
        /// </summary>
        private static void Postfix(Component __instance)
        {
            try
            {
                GrabbableObject go = __instance != null ? __instance.GetComponent<GrabbableObject>() : null;
                // A missing GrabbableObject or a value of 0 or less is skipped.
                if (go == null || go.scrapValue <= 0)
                {
                    return;
                }

                // Passes true as Track's second argument.
                _track.Invoke(null, new object[] { go, true });
                // Logs the first three tracked objects only.
                if (_count++ < 3)
                {
                    Plugin.Log.LogInfo($"LategameUpgrades : « {go.name} » ({go.scrapValue} $) ajouté au compteur " +
                                       $"de Buttery Fixes.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"LategameUpgrades (compteur de butin) : {e.GetType().Name} : {e.Message}");
            }
        }
    }

    /* ---------------------------------------------------------------------
     * 8. Baboon Hawk : membre ou chef de groupe détruit
     *
     * Un Baboon Hawk détruit quitte son groupe (OnDestroy). Avant chaque
     * DoAIInterval, les membres et le chef déjà détruits encore inscrits
     * dans le groupe en sont retirés.
     * ------------------------------------------------------------------- */
    internal static class BaboonGroupDestroyedFix
    {
        private static MethodInfo _leave;
        private static FieldInfo _group;
        /// <summary>
        /// Shared by the destroy and interval paths: five messages in total.
        /// </summary>
        private static int _told;

        internal static bool Apply(Harmony h)
        {
            _leave = AccessTools.Method(typeof(BaboonBirdAI), "LeaveCurrentScoutingGroup", new[] { typeof(bool) });
            _group = AccessTools.Field(typeof(BaboonBirdAI), "scoutingGroup");
            // Patched on EnemyAI, so it runs for every enemy whose OnDestroy reaches this method;
            // DestroyPrefix filters for BaboonBirdAI.
            MethodInfo destroyed = AccessTools.Method(typeof(EnemyAI), "OnDestroy");
            MethodInfo interval = AccessTools.Method(typeof(BaboonBirdAI), "DoAIInterval");
            if (_leave == null || _group == null || destroyed == null || interval == null)
            {
                return false;
            }

            h.Patch(destroyed, prefix: new HarmonyMethod(typeof(BaboonGroupDestroyedFix), nameof(DestroyPrefix)));
            h.Patch(interval, prefix: new HarmonyMethod(typeof(BaboonGroupDestroyedFix), nameof(IntervalPrefix)));
            return true;
        }

        /// <summary>
        /// Does nothing for a bird outside any group; otherwise calls
        /// LeaveCurrentScoutingGroup(false). Errors are logged, not rethrown.
        /// </summary>
        private static void Leave(BaboonBirdAI b, string why)
        {
            try
            {
                if (_group.GetValue(b) == null)
                {
                    return;
                }

                _leave.Invoke(b, new object[] { false });
                if (_told++ < 5)
                {
                    Plugin.Log.LogInfo($"Baboon Hawk #{b.thisEnemyIndex} {why} : il quitte son groupe (un autre" +
                                       $" devient chef). Avant : le groupe gardait un chef détruit et DoAIInterval" +
                                       $" plantait à chaque tour (un mod retire les morts, ex. SCP-323-1 qui mange" +
                                       $" les cadavres).");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Baboon Hawk (groupe) : {e.GetType().Name} : {e.Message}");
            }
        }

        private static void DestroyPrefix(EnemyAI __instance)
        {
            if (__instance is BaboonBirdAI b)
            {
                Leave(b, "détruit");
            }
        }

        private static void IntervalPrefix(BaboonBirdAI __instance)
        {
            // Runs before every DoAIInterval and returns early for a bird with no group.
            if (!(_group.GetValue(__instance) is BaboonHawkGroup g))
            {
                return;
            }

            if (g.members != null)
            {
                // Iterates backwards so that a member leaving, which may remove it from the list,
                // leaves the indices still to visit valid.
                for (int i = g.members.Count - 1; i >= 0; i--)
                {
                    BaboonBirdAI m = g.members[i];
                    // référence présente mais objet Unity détruit
                    if ((object)m != null && m == null)
                    {
                        Leave(m, "déjà détruit (membre retiré avant ce correctif)");
                    }
                }
            }

            // The leader is read after the member pass, so it reflects any change the leaves above
            // made; the object cast separates a held reference from a destroyed Unity object.
            if ((object)g.leader != null && g.leader == null)
            {
                Leave(g.leader, "déjà détruit (chef retiré avant ce correctif)");
            }
        }
    }

    /* ---------------------------------------------------------------------
     * 9. DawnLib : SmartAgentNavigator après la mort du monstre
     *
     * Après EnemyAI.KillEnemy, si le monstre est mort, la recherche de
     * chemin de son SmartAgentNavigator (enfant ou parent) est arrêtée
     * (StopSearchRoutine).
     * ------------------------------------------------------------------- */
    internal static class DeadSmartNavigatorFix
    {
        /// <summary>
        /// Resolved in Apply and used for the component lookups in Postfix.
        /// </summary>
        private static Type _navType;
        private static MethodInfo _stop;
        private static int _told;

        internal static bool Apply(Harmony h)
        {
            _navType = TypeIndex.Find("Dawn.Utils.SmartAgentNavigator");
            if (_navType == null)
            {
                return false;
            }

            _stop = AccessTools.Method(_navType, "StopSearchRoutine", Type.EmptyTypes);
            MethodInfo killed = AccessTools.Method(typeof(EnemyAI), "KillEnemy", new[] { typeof(bool) });
            if (_stop == null || killed == null)
            {
                return false;
            }

            h.Patch(killed, postfix: new HarmonyMethod(typeof(DeadSmartNavigatorFix), nameof(Postfix)));
            return true;
        }

        /// <summary>
        /// Runs after every KillEnemy but acts only when isEnemyDead is set after the call.
        /// </summary>
        private static void Postfix(EnemyAI __instance)
        {
            try
            {
                if (__instance == null || !__instance.isEnemyDead)
                {
                    return;
                }

                // Searches the object and its children first, inactive ones included, then its
                // parents with the overload that skips inactive ones.
                var n = __instance.GetComponentInChildren(_navType, true) as Component;
                if (n == null)
                {
                    n = __instance.GetComponentInParent(_navType);
                }

                if (n == null)
                {
                    return;
                }

                // Null arguments for the parameterless StopSearchRoutine.
                _stop.Invoke(n, null);
                if (_told++ < 5)
                {
                    Plugin.Log.LogInfo($"Monstre mort « {__instance.name} » : recherche de chemin de DawnLib" +
                                       $" arrêtée (avant : elle continuait après la mort, « SetDestination" +
                                       $" can only be called on an active agent »).");
                }
            }
            catch (Exception e)
            {
                // The same counter caps info and warning lines together at five.
                if (_told++ < 5)
                {
                    Plugin.Log.LogWarning("DeadSmartNavigatorFix : " + e.Message);
                }
            }
        }
    }
}
