/*
 * Four independent Harmony patch sets live here, and each is installed by its own Apply, which
 * finds its targets by reflection and returns false when a member it needs cannot be found. The
 * transport disconnect postfix puts still-listed client ids in a shared queue. A hidden,
 * persistent runner then drains that queue from Update one frame later by calling
 * DisconnectClient. The entrance patches record per round which main-entrance portal spawns were
 * attempted and use that to decide the link step. The join check freezes the prefab override list
 * on the first start and swaps it in during GetConfig, and the diff fix reroutes name reads to a
 * null-tolerant helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    // -----------------------------------------------------------------------
    //  Joueurs "fantômes" côté hôte.
    //  Quand un transport (UTP ou Facepunch) coupe directement un joueur que Netcode connaît encore,
    //  le joueur est mis en file, puis une image plus tard, s'il est toujours listé, Netcode fait sa
    //  propre déconnexion (prévient les autres, libère la place).
    // -----------------------------------------------------------------------
    internal static class GhostConnectionFix
    {
        /// <summary>
        /// Reflected NetworkManager field; its own FieldType is the type searched for the
        /// transport-to-client map, so both lookups depend on this one.
        /// </summary>
        private static FieldInfo _connectionManager;
        /// <summary>
        /// Maps transport ids to Netcode client ids; Apply accepts it only if a
        /// Dictionary&lt;ulong, ulong&gt; can be assigned from its type, which the cast in the
        /// postfix relies on.
        /// </summary>
        private static FieldInfo _transportToClient;
        /// <summary>
        /// Created on the first queued client and kept across scene loads; it is never recreated
        /// while it still exists.
        /// </summary>
        private static GameObject _runner;
        /// <summary>
        /// Running total of forced disconnects, shown in the log line.
        /// </summary>
        private static int _cleaned;

        internal static bool Apply(Harmony h)
        {
            _connectionManager = AccessTools.Field(typeof(NetworkManager), "ConnectionManager");
            _transportToClient = _connectionManager == null
                ? null
                : AccessTools.Field(_connectionManager.FieldType, "TransportIdToClientIdMap");
            if (_transportToClient == null ||
                !typeof(Dictionary<ulong, ulong>).IsAssignableFrom(_transportToClient.FieldType))
            {
                return false;
            }
            // A transport type that is absent (Find returning null) or that lacks
            // DisconnectRemoteClient(ulong) is skipped, so success means at least one transport
            // was patched.
            int patched = 0;
            foreach (Type t in new Type[] { typeof(Unity.Netcode.Transports.UTP.UnityTransport),
                TypeIndex.Find("Netcode.Transports.Facepunch.FacepunchTransport") })
            {
                MethodInfo m = t == null
                    ? null
                    : AccessTools.DeclaredMethod(t, "DisconnectRemoteClient", new Type[] { typeof(ulong) }, null);
                if (m == null) continue;
                h.Patch(
                    m,
                    postfix: new HarmonyMethod(typeof(GhostConnectionFix), nameof(AfterTransportDisconnect)));
                patched++;
            }
            return patched > 0;
        }

        /// <summary>
        /// __0 is the transport id passed to DisconnectRemoteClient, not a client id, so it is
        /// translated through the map before anything else.
        /// </summary>
        private static void AfterTransportDisconnect(ulong __0)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                // Only a listening server outside shutdown queues anything; shutdown disconnects
                // are left alone.
                if (nm == null || !nm.IsServer || !nm.IsListening || nm.ShutdownInProgress) return;
                object mgr = _connectionManager.GetValue(nm);
                Dictionary<ulong, ulong> map = mgr == null
                    ? null
                    : _transportToClient.GetValue(mgr) as Dictionary<ulong, ulong>;
                ulong clientId;
                // An unknown transport id, or one mapped to the server's own id, ends here, so the
                // host is never queued.
                if (map == null || !map.TryGetValue(__0, out clientId) || clientId == NetworkManager.ServerClientId)
                {
                    return;
                }
                if (!IsListed(nm, clientId)) return;           // déjà expulsé par Netcode elle-même
                // At most one entry per client id, so repeated transport disconnects of the same
                // player lead to a single DisconnectClient.
                for (int i = 0; i < Queue.Count; i++)
                {
                    if (Queue[i].ClientId == clientId) return;  // déjà en file
                }
                // Frame stores the current frame; Process only acts on a strictly later frame.
                Queue.Add(new Pending
                {
                    ClientId = clientId,
                    Frame = Time.frameCount,
                    Who = CallerMod()
                });
                EnsureRunner();
            }
            catch (Exception)
            {
                // jamais d'effet de bord sur la déconnexion d'origine
            }
        }

        private static bool IsListed(NetworkManager nm, ulong clientId)
        {
            IReadOnlyList<ulong> ids = nm.ConnectedClientsIds;
            for (int i = 0; i < ids.Count; i++)
            {
                if (ids[i] == clientId) return true;
            }
            return false;
        }

        /// <summary>
        /// Runs each frame from the runner. The walk goes backwards so RemoveAt(i) does not shift
        /// entries that have not been visited yet.
        /// </summary>
        internal static void Process()
        {
            if (Queue.Count == 0) return;
            NetworkManager nm = NetworkManager.Singleton;
            // If the session ended before processing, the queued ids are dropped instead of being
            // kept for a later session.
            if (nm == null || !nm.IsServer || !nm.IsListening)
            {
                // fin de session entre les deux : rien à nettoyer, ces liens n'existent plus
                Queue.Clear();
                return;
            }
            int frame = Time.frameCount;
            for (int i = Queue.Count - 1; i >= 0; i--)
            {
                Pending p = Queue[i];
                // Example: an entry queued at frame 100 is skipped at frame 100 and handled at
                // frame 101 or later.
                if (frame <= p.Frame) continue;                // une image de plus : le chemin normal a le temps
                // Removal happens before the try, so an entry whose DisconnectClient throws is
                // logged once and not retried every frame.
                Queue.RemoveAt(i);
                try
                {
                    if (!IsListed(nm, p.ClientId)) continue;   // Netcode l'a finalement expulsé lui-même
                    // Letting Netcode run its own disconnect path is what notifies other clients
                    // and frees the slot.
                    nm.DisconnectClient(p.ClientId);
                    _cleaned++;
                    string line = "Réseau : le joueur n° " + p.ClientId + " avait été coupé directement dans le "
                        + "transport par " + p.Who + ", sans prévenir Netcode (joueur fantôme : envois en boucle "
                        + "vers lui, place gardée). Netcode a fait sa déconnexion : place libérée, plus d'envois "
                        + "(" + _cleaned + " depuis le lancement).";
                    Plugin.Log.LogWarning(line);
                    // EnsureLog is called before Write on each cleanup.
                    NetDiag.EnsureLog();
                    NetDiag.Write(line);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Réseau : déconnexion propre du joueur n° " + p.ClientId
                        + " impossible (" + ex.GetType().Name + " : " + ex.Message + ").");
                }
            }
        }

        /// <summary>
        /// Idempotent; HideAndDontSave keeps the runner out of the hierarchy and out of saved
        /// scenes, and DontDestroyOnLoad keeps it alive across scenes.
        /// </summary>
        private static void EnsureRunner()
        {
            if (_runner != null) return;
            _runner = new GameObject("PeldaRex.GhostConnections");
            UnityEngine.Object.DontDestroyOnLoad(_runner);
            _runner.hideFlags = HideFlags.HideAndDontSave;
            _runner.AddComponent<GhostConnectionRunner>();
        }

        // Premier appelant de la pile qui n'appartient ni au moteur, ni au réseau, ni à cette extension.
        private static string CallerMod()
        {
            try
            {
                // Skipping one frame leaves out CallerMod itself; a null frame array becomes empty
                // and yields the fallback text.
                System.Diagnostics.StackFrame[] frames = new System.Diagnostics.StackTrace(1, false).GetFrames() ?? new System.Diagnostics.StackFrame[0];
                for (int i = 0; i < frames.Length; i++)
                {
                    MethodBase m = frames[i].GetMethod();
                    Type t = m != null ? m.DeclaringType : null;
                    if (t == null) continue;
                    string name = t.Assembly.GetName().Name;
                    bool skip = false;
                    for (int j = 0; j < SkipAssemblies.Length; j++)
                    {
                        // Prefix match, case-insensitive, so "Unity." covers every Unity.*
                        // assembly and "System" covers System.Core and the like. Example: a frame
                        // in assembly "SomeMod", method Foo.Bar, gives "SomeMod (Foo.Bar)".
                        if (name.StartsWith(SkipAssemblies[j], StringComparison.OrdinalIgnoreCase))
                        {
                            skip = true;
                            break;
                        }
                    }
                    if (!skip) return name + " (" + t.Name + "." + m.Name + ")";
                }
            }
            catch (Exception)
            {
            }
            // Returned when every frame is skipped or has no declaring type, or when the stack
            // walk throws.
            return "un mod inconnu";
        }

        /// <summary>
        /// Pending forced disconnects, with no more than one per client id.
        /// </summary>
        private static readonly List<Pending> Queue = new List<Pending>();
        private static readonly string[] SkipAssemblies = { "Unity.", "UnityEngine", "Facepunch", "0Harmony",
                                                            "HarmonyX", "MonoMod", "PeldaRex", "mscorlib", "System" };

        private struct Pending
        {
            public ulong ClientId;
            public int Frame;
            public string Who;
        }
    }

    /// <summary>
    /// Exists only to call Process from Update while the component is alive.
    /// </summary>
    internal sealed class GhostConnectionRunner : MonoBehaviour
    {
        private void Update()
        {
            GhostConnectionFix.Process();
        }
    }

    // -----------------------------------------------------------------------
    //  ImmersiveEntrance : la porte principale.
    //  Quand la porte principale n'a pas été trouvée (dehors, dedans ou les deux) alors qu'une porte
    //  de bâtiment a été essayée pendant la manche, elle reste une porte normale au lieu de produire
    //  une erreur ; aucun effet quand la porte est reconnue.
    // -----------------------------------------------------------------------
    internal static class ImmersiveEntranceFix
    {
        /// <summary>
        /// These reflected members are filled by Apply; the two flags below are the per-round state
        /// shared by the three patches.
        /// </summary>
        private static PropertyInfo _outside;
        private static PropertyInfo _inside;
        private static PropertyInfo _doorPortal;
        private static FieldInfo _linked;
        /// <summary>
        /// Set by SpawnPrefix and cleared by the Reset postfix; LinkPrefix reads them to tell
        /// whether a spawn for entrance 0 was attempted this round.
        /// </summary>
        private static bool _outsideTried;
        private static bool _insideTried;

        internal static bool Apply(Harmony h)
        {
            Type mgr = TypeIndex.Find("com.github.zehsteam.ImmersiveEntrance.Managers.EntranceManager");
            Type data = TypeIndex.Find("com.github.zehsteam.ImmersiveEntrance.Objects.MainEntranceData");
            if (mgr == null || data == null) return false;
            MethodInfo linkMethod = AccessTools.Method(mgr, "LinkMainEntrancePortals", Type.EmptyTypes);
            MethodInfo spawnMethod = AccessTools.Method(mgr, "SpawnDoorPortal", new Type[] { typeof(EntranceTeleport) });
            MethodInfo resetMethod = AccessTools.Method(mgr, "Reset", Type.EmptyTypes);
            _outside = AccessTools.Property(mgr, "OutsideMainEntrance");
            _inside = AccessTools.Property(mgr, "InsideMainEntrance");
            _linked = AccessTools.Field(mgr, "_linkedMainEntrancePortals");
            _doorPortal = AccessTools.Property(data, "DoorPortal");
            // _linked must be exactly bool because LinkPrefix unboxes it with a bool cast.
            if (linkMethod == null || spawnMethod == null || resetMethod == null
                || _outside == null || _inside == null || _linked == null || _linked.FieldType != typeof(bool)
                || _doorPortal == null)
            {
                return false;
            }
            // Spawn records an attempt, Reset clears the record, and Link decides whether the
            // original linking runs.
            h.Patch(spawnMethod, prefix: new HarmonyMethod(typeof(ImmersiveEntranceFix), nameof(SpawnPrefix)));
            h.Patch(resetMethod, postfix: new HarmonyMethod(typeof(ImmersiveEntranceFix), nameof(ResetPostfix)));
            h.Patch(linkMethod, prefix: new HarmonyMethod(typeof(ImmersiveEntranceFix), nameof(LinkPrefix)));
            return true;
        }

        private static void SpawnPrefix(EntranceTeleport entranceTeleport)
        {
            // Only entranceId 0 is recorded; isEntranceToBuilding true marks the outside side,
            // false the inside side.
            if (entranceTeleport == null || entranceTeleport.entranceId != 0) return;
            if (entranceTeleport.isEntranceToBuilding) _outsideTried = true;
            else _insideTried = true;
        }

        private static void ResetPostfix()
        {
            _outsideTried = false;
            _insideTried = false;
        }

        /// <summary>
        /// Returning true runs the original method and false skips it. The original runs when
        /// already linked, when both portals are present, or after an exception. Otherwise the
        /// linked flag is set and the original is skipped.
        /// </summary>
        private static bool LinkPrefix()
        {
            try
            {
                if ((bool)_linked.GetValue(null)) return true; // l'appel d'origine finirait tout seul, sans objet
                MonoBehaviour outsidePortal = Portal(_outside.GetValue(null));
                MonoBehaviour insidePortal = Portal(_inside.GetValue(null));
                if (outsidePortal != null && insidePortal != null) return true; // la porte est reconnue : effet nul
                // État exactement identique à ce que la méthode d'origine aurait fait en arrivant au bout :
                _linked.SetValue(null, true);
                if (!_outsideTried && !_insideTried)
                {
                    // aucune porte de bâtiment n'a été essayée pendant cette manche
                    return false;
                }
                // Example: the outside portal is found, the inside one is missing, and
                // _outsideTried is true; the outside portal object is destroyed and where becomes
                // "dedans".
                if (outsidePortal != null) UnityEngine.Object.Destroy(outsidePortal.gameObject);
                if (insidePortal != null) UnityEngine.Object.Destroy(insidePortal.gameObject);
                // "?" stands in when there is no round instance or no current level.
                string planet = StartOfRound.Instance != null && StartOfRound.Instance.currentLevel != null
                    ? StartOfRound.Instance.currentLevel.PlanetName : "?";
                string where = outsidePortal == null && insidePortal == null ? "dehors et dedans"
                    : outsidePortal == null ? "dehors" : "dedans";
                // Short-circuit: Add is reached only while fewer than 50 keys are stored, and it
                // returns false for a repeated key, so each planet and side pair logs once, up to
                // 50 pairs.
                if (Logged.Count < 50 && Logged.Add(planet + "|" + where))
                {
                    Plugin.Log.LogInfo("ImmersiveEntrance : porte principale non reconnue (" + where + ") sur " + planet
                        + " ; porte normale pour cette manche.");
                }
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("ImmersiveEntrance : " + ex.Message);
                return true; // chemin d'origine
            }
        }

        /// <summary>
        /// Returns the data object's DoorPortal when it is a MonoBehaviour. The ternary goes
        /// through Unity's overloaded != operator, so a destroyed portal comes back as a real null
        /// reference.
        /// </summary>
        private static MonoBehaviour Portal(object mainEntranceData)
        {
            if (mainEntranceData == null) return null;
            MonoBehaviour portal = _doorPortal.GetValue(mainEntranceData) as MonoBehaviour;
            return portal != null ? portal : null;
        }

        /// <summary>
        /// Never cleared, so the log limit applies for the whole process and not per round.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();
    }

    // -----------------------------------------------------------------------
    //  StableJoinCheck
    //  Au premier démarrage du réseau (héberger ou rejoindre), une copie de la liste des modèles
    //  réseau (NetworkPrefabs.NetworkPrefabOverrideLinks) est prise comme référence. Ensuite, pendant
    //  chaque GetConfig, l'empreinte de connexion est calculée sur cette référence, pour que les
    //  changements de la liste en cours de session ne fassent pas refuser un joueur
    //  ("NetworkConfig mismatch"). Chaque démarrage suivant journalise les écarts avec la référence.
    // -----------------------------------------------------------------------
    internal static class StableJoinCheck
    {
        /// <summary>
        /// Private field holding the prefab override dictionary that GetConfig reads; it is both
        /// read and replaced through reflection.
        /// </summary>
        private static FieldInfo _links;
        private static MethodInfo _clear;
        /// <summary>
        /// Taken on the first successful start and never replaced afterwards; while it is null, the
        /// prefix changes nothing.
        /// </summary>
        private static Dictionary<uint, NetworkPrefab> _snapshot;
        /// <summary>
        /// True only while AfterStart computes the live-list value, so the prefix leaves the game's
        /// list in place.
        /// </summary>
        private static bool _bypass;
        /// <summary>
        /// Once a swap throws, it stays true and disables every later swap for the process.
        /// </summary>
        private static bool _broken;

        internal static bool Apply(Harmony h)
        {
            _links = AccessTools.Field(typeof(NetworkPrefabs), "NetworkPrefabOverrideLinks");
            _clear = AccessTools.Method(typeof(NetworkConfig), "ClearConfigHash");
            MethodInfo get = AccessTools.Method(typeof(NetworkConfig), "GetConfig", new Type[] { typeof(bool) });
            MethodInfo host = AccessTools.Method(typeof(NetworkManager), "StartHost");
            MethodInfo client = AccessTools.Method(typeof(NetworkManager), "StartClient");
            // _clear is optional; without it AfterStart skips the clearing call and still computes
            // both values.
            if (_links == null || get == null || host == null || client == null) return false;
            // Priorité la plus basse : passe après les autres suffixes de démarrage.
            HarmonyMethod post = new HarmonyMethod(typeof(StableJoinCheck), nameof(AfterStart))
                { priority = Priority.Last };
            h.Patch(host, postfix: post);
            h.Patch(client, postfix: post);
            // The finalizer runs even when GetConfig throws, so a swapped-in copy is always
            // replaced by the game's dictionary again.
            h.Patch(get,
                prefix: new HarmonyMethod(typeof(StableJoinCheck), nameof(GetConfigPrefix)),
                finalizer: new HarmonyMethod(typeof(StableJoinCheck), nameof(GetConfigFinalizer)));
            return true;
        }

        /// <summary>
        /// A null entry gives "?", a missing prefab falls back to the override target's name, and
        /// then to a fixed text.
        /// </summary>
        private static string NameOf(NetworkPrefab p)
        {
            if (p == null) return "?";
            if (p.Prefab != null) return p.Prefab.name;
            if (p.OverridingTargetPrefab != null) return p.OverridingTargetPrefab.name + " (remplacement)";
            return "(objet absent ou détruit)";
        }

        /// <summary>
        /// __result is StartHost's or StartClient's return value; a failed start records and logs
        /// nothing.
        /// </summary>
        private static void AfterStart(NetworkManager __instance, MethodBase __originalMethod, bool __result)
        {
            try
            {
                if (!__result || __instance == null || __instance.NetworkConfig == null || __instance.NetworkConfig.Prefabs == null)
                {
                    return;
                }
                NetworkConfig config = __instance.NetworkConfig;
                Dictionary<uint, NetworkPrefab> live = _links.GetValue(config.Prefabs) as Dictionary<uint, NetworkPrefab>;
                if (live == null) return;
                string how = __originalMethod.Name == "StartHost" ? "héberger" : "rejoindre";
                if (_snapshot == null)
                {
                    // This is a shallow copy: keys and NetworkPrefab references are copied, not
                    // the prefab objects. Names are stored now because an object destroyed later
                    // can no longer give its name.
                    _snapshot = new Dictionary<uint, NetworkPrefab>(live);
                    foreach (KeyValuePair<uint, NetworkPrefab> kv in live) _names[kv.Key] = NameOf(kv.Value);
                    Plugin.Log.LogInfo("Rejoindre sans relancer : liste de référence des modèles réseau prise au premier démarrage du réseau (" + how + ") : "
                        + _snapshot.Count + " modèles. L'empreinte comparée avec l'hôte utilisera toujours cette liste.");
                }
                else
                {
                    // Écarts entre la liste du moment et la référence, et modèles détruits encore listés.
                    List<string> added = live.Keys.Where(k => !_snapshot.ContainsKey(k)).Select(k => NameOf(live[k]) + " [" + k + "]").ToList();
                    // Removed keys are no longer in the live list, so their names come from
                    // _names; every snapshot key was added to _names on the same first start. Dead
                    // entries are listed entries whose prefab and override target both compare
                    // null.
                    List<string> removed = _snapshot.Keys.Where(k => !live.ContainsKey(k)).Select(k => _names[k] + " [" + k + "]").ToList();
                    List<string> dead = live.Where(kv => kv.Value != null && kv.Value.Prefab == null && kv.Value.OverridingTargetPrefab == null)
                        .Select(kv => (_names.TryGetValue(kv.Key, out string n) ? n : "?") + " [" + kv.Key + "]").ToList();
                    // Example: two keys added and none removed gives "différente de la référence :
                    // 2 ajouté(s) depuis : …", logged as a warning because added is not empty.
                    string line = "Rejoindre sans relancer (" + how + ") : liste des modèles réseau " + ((added.Count + removed.Count == 0)
                        ? "identique à la référence"
                        : "différente de la référence : " + (added.Count > 0 ? added.Count + " ajouté(s) depuis : " + string.Join(", ", added.ToArray()) + " ; " : "")
                            + (removed.Count > 0 ? removed.Count + " retiré(s) depuis : " + string.Join(", ", removed.ToArray()) + " ; " : "")
                            + "l'empreinte utilise la référence (avant : refus « NetworkConfig mismatch » par un hôte qui venait de relancer)")
                        + (dead.Count > 0 ? " ; modèles détruits encore listés : " + string.Join(", ", dead.ToArray()) : "") + ".";
                    NetDiag.Write(line);
                    if (added.Count + removed.Count + dead.Count > 0) Plugin.Log.LogWarning(line);
                    else Plugin.Log.LogInfo(line);
                }
                // theirs is computed with the prefix active; ours is computed with _bypass set, so
                // it uses the live list. _bypass is reset in finally even if GetConfig throws.
                // Both values only go to the diagnostic log.
                if (_clear != null) _clear.Invoke(config, null); // l'empreinte du jeu ne doit pas être reprise
                ulong theirs = config.GetConfig(false);
                _bypass = true;
                ulong ours;
                try { ours = config.GetConfig(false); }
                finally { _bypass = false; }
                NetDiag.Write("Empreinte de connexion (" + how + ") : " + theirs + " (liste de référence) ; avec la liste du moment : " + ours + ".");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Rejoindre sans relancer : vérification de la liste des modèles impossible (" + ex.Message + ").");
            }
        }

        /// <summary>
        /// __state carries the game's dictionary to the finalizer, and null means nothing was
        /// swapped. A swap happens only when a snapshot exists and ForceSamePrefabs is on.
        /// </summary>
        private static void GetConfigPrefix(NetworkConfig __instance, out object __state)
        {
            __state = null;
            if (_bypass || _broken || _snapshot == null || __instance == null
                || !__instance.ForceSamePrefabs || __instance.Prefabs == null)
            {
                return;
            }
            try
            {
                object cur = _links.GetValue(__instance.Prefabs);
                // copie de la référence le temps de l'appel ; la liste du jeu est remise par le finaliseur
                _links.SetValue(__instance.Prefabs, new Dictionary<uint, NetworkPrefab>(_snapshot));
                __state = cur;
            }
            catch (Exception ex)
            {
                _broken = true;
                Plugin.Log.LogWarning("Rejoindre sans relancer : empreinte stable impossible (" + ex.Message + ") ; empreinte du jeu gardée.");
            }
        }

        /// <summary>
        /// Returning __exception unchanged lets any exception from GetConfig propagate as it would
        /// without the patch.
        /// </summary>
        private static Exception GetConfigFinalizer(NetworkConfig __instance, object __state, Exception __exception)
        {
            if (__state != null && __instance != null && __instance.Prefabs != null)
            {
                _links.SetValue(__instance.Prefabs, __state);
            }
            return __exception;
        }

        /// <summary>
        /// Filled only on the first start and never pruned; the dead-entry lookup falls back to "?"
        /// for keys it lacks.
        /// </summary>
        private static readonly Dictionary<uint, string> _names = new Dictionary<uint, string>();
    }

    // -----------------------------------------------------------------------
    //  LethalError : la comparaison des listes de modèles lit le nom d'objets absents ou détruits
    //  de la liste de l'hôte. La lecture du nom est remplacée par une lecture sûre, pour que le
    //  joueur soit renvoyé avec la liste des différences.
    // -----------------------------------------------------------------------
    internal static class LethalErrorDiffFix
    {
        /// <summary>
        /// The nested handler type and its method are both found by name; if either is missing,
        /// nothing is patched.
        /// </summary>
        internal static bool Apply(Harmony h)
        {
            Type handler = TypeIndex.Find("LethalError.Patches+<>c");
            MethodInfo diff = handler != null
                ? AccessTools.Method(handler, "<DelayedDisconnect>b__14_0")
                : null;
            if (diff == null)
            {
                return false;
            }
            h.Patch(diff, transpiler: new HarmonyMethod(typeof(LethalErrorDiffFix), nameof(Transpiler)));
            return true;
        }

        /// <summary>
        /// Each call or callvirt to the UnityEngine.Object.name getter becomes a static call to
        /// SafeName. The object already on the stack turns into its single argument, and it returns
        /// a string like the getter did, so the stack shape is unchanged. Because this is an
        /// iterator, the count check runs only after every instruction has been consumed, and the
        /// patch is applied whatever the count.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo getName = AccessTools.PropertyGetter(typeof(UnityEngine.Object), "name");
            MethodInfo safe = AccessTools.Method(typeof(LethalErrorDiffFix), nameof(SafeName));
            int replaced = 0;
            foreach (CodeInstruction inst in instructions)
            {
                if ((inst.opcode == OpCodes.Callvirt || inst.opcode == OpCodes.Call)
                    && inst.operand is MethodInfo mi && mi == getName)
                {
                    inst.opcode = OpCodes.Call;
                    inst.operand = safe;
                    replaced++;
                }
                yield return inst;
            }
            if (replaced != 1)
            {
                Plugin.Log.LogWarning("LethalError : lecture des noms de modèles remplacée " + replaced
                    + " fois (1 attendue) : version de LethalError différente ?");
            }
        }

        /// <summary>
        /// o != null uses Unity's overloaded operator, so a destroyed object also gets the fixed
        /// text instead of a throwing name read.
        /// </summary>
        private static string SafeName(UnityEngine.Object o)
        {
            if (o != null)
            {
                return o.name;
            }
            _fixedNames++;
            // Only the first five replacements are written to the diagnostic log; the counter
            // keeps counting beyond that.
            if (_fixedNames <= 5)
            {
                NetDiag.Write("LethalError : un modèle réseau de la liste de l'hôte n'a plus d'objet (absent ou détruit) ; "
                    + "nom remplacé pour que LethalError puisse renvoyer le joueur avec la liste des différences.");
            }
            return "(objet absent ou détruit)";
        }

        private static int _fixedNames;
    }
}
