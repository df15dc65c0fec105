/*
 * Gathers errors and Netcode warnings from a joining player's game and sends them to the host,
 * where they are logged. A log listener may run on any thread, so it only pushes entries into a
 * concurrent inbox. Tick, driven by the ReportRunner component that Apply creates, drains that
 * inbox on the game thread and splits into a host side and a client side. The client side queues
 * join steps, first-seen errors, repeat counts, memory lines and a pending crash summary, then
 * sends a few queued messages per call as named messages. The host side receives them, tracks
 * arriving players, and groups its own errors while someone is arriving.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Profiling;

namespace PeldaRex
{
    /// <summary>
    /// Rapports des joueurs : un joueur qui rejoint une partie renvoie à l'hôte un résumé (erreurs du jeu et
    /// de ses mods, avertissements Netcode, étapes de son arrivée, mémoire, dernier crash du jeu), écrit par
    /// l'hôte dans son journal.
    /// Colis : message nommé du gestionnaire de messages Netcode "PeldaRex.Rapport" : un octet de type
    /// (1 'arrive', 2 'étape', 3 'erreur', 4 'erreurs répétées', 5 'CRASH PRÉCÉDENT', 6 'mémoire', 7 'note'),
    /// un int32 longueur, puis le texte UTF-8 (découpé à 900 octets). Réception réservée à l'hôte.
    /// Le dossier du profil et le nom d'utilisateur local sont remplacés dans tout ce qui est envoyé.
    /// Le dernier crash du jeu (moins de 7 jours) est joint une seule fois (suivi dans
    /// BepInEx/PeldaRex-etat.txt). Les erreurs qui reviennent sont regroupées avant l'envoi ;
    /// côté hôte, celles qui arrivent pendant l'arrivée d'un joueur le sont aussi.
    /// </summary>
    internal static class PlayerReports
    {
        /// <summary>
        /// Read on each Tick: with sending off, a client session is ended; with receiving off, the
        /// host registers no handler and OnReport drops anything that still arrives.
        /// </summary>
        internal static bool SendEnabled = true;
        internal static bool ReceiveEnabled = true;

        private const string MessageName = "PeldaRex.Rapport";

        private const byte KHello = 1;
        private const byte KStep = 2;
        private const byte KError = 3;
        private const byte KRepeat = 4;
        private const byte KCrash = 5;
        private const byte KMemory = 6;
        private const byte KNote = 7;

        /// <summary>
        /// Queue splits any UTF-8 text longer than this into numbered parts; each message also
        /// carries a 1-byte kind and a 4-byte length.
        /// </summary>
        private const int ChunkBytes = 900;
        /// <summary>
        /// SendSome stops at 399 sent messages so that one slot is left for the cap note.
        /// </summary>
        private const int MaxMessagesPerSession = 400;
        /// <summary>
        /// Only limits KError messages; errors past the cap are still counted and can appear in
        /// repeat summaries.
        /// </summary>
        private const int MaxUniqueErrors = 150;
        /// <summary>
        /// Push drops messages beyond this and counts them in dropped.
        /// </summary>
        private const int MaxOutbox = 600;
        private const int MaxPerFrame = 6;
        /// <summary>
        /// The listener refuses new entries once inboxCount exceeds this, so a flood of log lines
        /// cannot grow memory without bound.
        /// </summary>
        private const int MaxInbox = 3000;
        private const int MaxSteps = 40;
        private const int HostMaxPerClient = 600;
        private const int HostMaxUniquePerArrival = 80;
        /// <summary>
        /// Seconds after the player first takes control of the character before the arrival is
        /// considered over.
        /// </summary>
        private const float ArrivalTail = 90f;
        /// <summary>
        /// Seconds; matches the "3 min" in the host's timeout message.
        /// </summary>
        private const float HostArrivalTimeout = 180f;

        /// <summary>
        /// Registered with BepInEx logging in Apply, so LogEvent can be called from any thread that
        /// logs; it therefore only filters and enqueues, and swallows every exception so logging
        /// itself cannot fail.
        /// </summary>
        private sealed class Listener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e)
            {
                if (!capturing || e is null) return;
                try
                {
                    LogLevel level = e.Level;
                    // Errors and fatals are always kept; warnings only when their text contains
                    // "[Netcode]".
                    bool bad = (level & (LogLevel.Fatal | LogLevel.Error)) != 0;
                    bool wanted = bad || (level & LogLevel.Warning) != 0;
                    if (!wanted) return;
                    string text = e.Data is null ? "" : e.Data.ToString();
                    if (!bad && text.IndexOf("[Netcode]", StringComparison.Ordinal) < 0) return;
                    string source = e.Source is null ? "?" : e.Source.SourceName;
                    if (source == "PeldaRex") return; // le mod ne rapporte pas ses propres messages
                    // Increment first and then compare, so concurrent callers cannot both take the
                    // last slot; the loser undoes its increment.
                    if (System.Threading.Interlocked.Increment(ref inboxCount) > MaxInbox) { System.Threading.Interlocked.Decrement(ref inboxCount); return; }
                    Inbox.Enqueue(new Captured { Source = source, Level = level, Text = text, When = DateTime.Now });
                }
                catch (Exception) { }
            }

            public void Dispose() { }
        }

        private struct Captured
        {
            public string Source;
            public LogLevel Level;
            public string Text;
            public DateTime When;
        }

        private struct Outgoing
        {
            public byte Kind;
            public string Text;
        }

        /// <summary>
        /// Filled by Listener and emptied only by game-thread code. inboxCount mirrors its length
        /// for the MaxInbox cap, so every dequeue must also decrement it.
        /// </summary>
        private static readonly ConcurrentQueue<Captured> Inbox = new ConcurrentQueue<Captured>();
        private static int inboxCount;
        /// <summary>
        /// volatile because Tick writes it on the game thread and Listener reads it on logging
        /// threads.
        /// </summary>
        private static volatile bool capturing;

        private static bool session;
        private static bool approved;
        private static bool syncAnnounced;
        /// <summary>
        /// Kept up to date even when steps are no longer sent, so the disconnect note can name the
        /// last step reached.
        /// </summary>
        private static string lastStep = "début de la connexion";
        private static bool controlTaken;
        private static bool arrivalClosed;
        private static bool capNoted;
        private static float sessionStart, controlAt;
        private static float nextRepeatFlush, nextMemory;
        private static int sentCount, uniqueCount, stepCount, dropped, sendFailures;
        /// <summary>
        /// The scene manager whose OnSceneEvent is subscribed; kept to avoid subscribing twice and
        /// to unsubscribe in EndSession.
        /// </summary>
        private static NetworkSceneManager hookedScenes;
        private static readonly Queue<Outgoing> Outbox = new Queue<Outgoing>();
        /// <summary>
        /// Total occurrences per error key; CountsSent holds how many of those were already
        /// reported, and FlushRepeats sends the difference.
        /// </summary>
        private static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        private static readonly Dictionary<string, int> CountsSent = new Dictionary<string, int>();
        /// <summary>
        /// Pending crash summary, cleared by MarkCrashHandled; it is not reset between sessions, so
        /// it is offered again on the next join until fully sent.
        /// </summary>
        private static string crashReport;
        private static string crashId;

        /// <summary>
        /// Host side: number of messages received per sender, used for the HostMaxPerClient cap.
        /// </summary>
        private static readonly Dictionary<ulong, int> Received = new Dictionary<ulong, int>();
        private static readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();
        /// <summary>
        /// Client id mapped to realtimeSinceStartup when the host first saw it connected; an entry
        /// means the arrival is still in progress.
        /// </summary>
        private static readonly Dictionary<ulong, float> Arriving = new Dictionary<ulong, float>();
        /// <summary>
        /// Non-server ids already seen in ConnectedClientsIds, so each arrival is announced once
        /// and departures can be detected.
        /// </summary>
        private static readonly HashSet<ulong> KnownIds = new HashSet<ulong>();
        /// <summary>
        /// Occurrences per error key on the host while arrivals are pending; hostUnique counts the
        /// first occurrences written in the current window.
        /// </summary>
        private static readonly Dictionary<string, int> HostCounts = new Dictionary<string, int>();
        private static int hostUnique;
        private static float nextHostFlush;

        /// <summary>
        /// Resolved once by reflection and left null if the property cannot be found; IsApproved
        /// then treats the player as accepted.
        /// </summary>
        private static Func<NetworkClient, bool> isApprovedGetter;
        private static bool isApprovedResolved;
        private static readonly HashSet<string> Warned = new HashSet<string>();
        private static string statePath;
        private static string stateSent = "", stateWritten = "";
        /// <summary>
        /// The messaging manager the handler was registered on; a different instance means a new
        /// hosted game and resets all host tables.
        /// </summary>
        private static CustomMessagingManager handlerOn;
        private static NetworkManager callbacksOn;
        /// <summary>
        /// Profile path in both separator styles plus the user name, computed lazily on the first
        /// Anonymize call.
        /// </summary>
        private static string anonFrom1;
        private static string anonFrom2;
        private static string anonUser;

        /// <summary>
        /// statePath must be set before FindLastCrash, which reads the state file; a failed crash
        /// lookup is only logged, so patches and the runner are still installed.
        /// </summary>
        public static bool Apply(Harmony h)
        {
            NetDiag.EnsureLog();
            statePath = Path.Combine(Paths.BepInExRootPath, "PeldaRex-etat.txt");
            try { FindLastCrash(); }
            catch (Exception e) { Plugin.Log.LogWarning("Rapports : lecture du dernier crash impossible : " + e.Message); }
            BepInEx.Logging.Logger.Listeners.Add(new Listener());
            PatchAll(h, typeof(PlayerControllerB), "ConnectClientToPlayerObject", "ConnectPrefix", "ConnectPostfix");
            PatchAll(h, typeof(StartOfRound), "OnPlayerConnectedClientRpc", "PlayerConnectedPrefix", null);
            PatchAll(h, typeof(StartOfRound), "SyncAlreadyHeldObjectsServerRpc", "HeldPrefix", null);
            PatchAll(h, typeof(HUDManager), "SyncAllPlayerLevelsServerRpc", "LevelsPrefix", null);
            PatchAll(h, typeof(PlayerControllerB), "SendNewPlayerValuesServerRpc", "ValuesPrefix", null);
            PatchAll(h, typeof(GameNetworkManager), "StartDisconnect", "DisconnectPrefix", null);
            // Hidden object kept across scene loads; its ReportRunner component is what calls
            // Tick.
            var go = new GameObject("PeldaRex.Rapports");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<ReportRunner>();
            return true;
        }

        /// <summary>
        /// Patches every overload declared on the type with that exact name; if none exist, nothing
        /// is patched and no error is raised. Prefix and postfix names refer to private static
        /// methods of this class.
        /// </summary>
        private static void PatchAll(Harmony h, Type type, string name, string prefix, string postfix)
        {
            foreach (var m in AccessTools.GetDeclaredMethods(type))
            {
                if (m.Name != name) continue;
                h.Patch(m,
                    prefix is null ? null : new HarmonyMethod(typeof(PlayerReports), prefix),
                    postfix is null ? null : new HarmonyMethod(typeof(PlayerReports), postfix));
            }
        }

        // ------------------------------------------------------------------
        // Moteur : appelé depuis ReportRunner, sur le thread du jeu.
        // ------------------------------------------------------------------

        internal static void Tick()
        {
            // Host and client roles never overlap: a host that is also a player counts as a server
            // and never sends reports. Each side has its own try block, so a failure in one does
            // not stop the other.
            NetworkManager nm = NetworkManager.Singleton;
            bool host = nm != null && nm.IsServer;
            bool client = nm != null && nm.IsClient && !nm.IsServer;
            try { if (host) HostSide(nm); else ResetHost(); }
            catch (Exception e) { WarnOnce("hote", e); }
            try
            {
                if (client && SendEnabled) ClientSide(nm);
                else if (session) EndSession();
            }
            catch (Exception e) { WarnOnce("joueur", e); }
            // Capturing stays on only during a client session or while the host has players
            // arriving; otherwise the inbox is emptied so stale entries are not reported later.
            bool keep = session || (host && ReceiveEnabled && Arriving.Count > 0);
            capturing = keep;
            if (!keep) ClearInbox();
        }

        private static void WarnOnce(string where, Exception e)
        {
            // The key is place plus exception type name, so the same exception type at the same
            // place is logged only once per run.
            if (Warned.Add(where + e.GetType().Name))
                Plugin.Log.LogWarning("Rapports des joueurs (" + where + ") : " + e);
        }

        private static void ClearInbox()
        {
            while (Inbox.TryDequeue(out _)) System.Threading.Interlocked.Decrement(ref inboxCount);
        }

        // --- Hôte : réception, registre, et comptage des erreurs répétées le temps des arrivées ---

        private static void HostSide(NetworkManager nm)
        {
            // Runs on the host each Tick: it resets and registers on a new messaging manager, then
            // tracks joins, departures and timeouts, counts errors captured during arrivals, and
            // flushes them once no arrival is pending.
            CustomMessagingManager cmm = nm.CustomMessagingManager;
            if (!(cmm is null) && !ReferenceEquals(cmm, handlerOn))
            {
                handlerOn = cmm;
                Received.Clear();
                Names.Clear();
                Arriving.Clear();
                KnownIds.Clear();
                HostCounts.Clear();
                hostUnique = 0;
                if (ReceiveEnabled)
                {
                    // Removes any handler already registered under this name, ignoring errors,
                    // before adding OnReport.
                    try { cmm.UnregisterNamedMessageHandler(MessageName); }
                    catch (Exception) { }
                    cmm.RegisterNamedMessageHandler(MessageName, OnReport);
                }
                NetDiag.Write("Partie hébergée : rapports des joueurs " +
                              (ReceiveEnabled ? "activés" : "désactivés") + ". Mods de l'hôte : " + ModFingerprint() + ".");
                // The connection callback is subscribed once per NetworkManager instance,
                // separately from the handler reset, so it is not added twice.
                if (!ReferenceEquals(callbacksOn, nm))
                {
                    callbacksOn = nm;
                    nm.OnClientConnectedCallback += OnHostClientConnected;
                }
            }
            // With receiving off, arrival tracking and error grouping are skipped entirely.
            if (!ReceiveEnabled) return;
            float now = Time.realtimeSinceStartup;
            var connected = nm.ConnectedClientsIds;
            for (int i = 0; i < connected.Count; i++)
            {
                ulong id = connected[i];
                if (id == NetworkManager.ServerClientId) continue;
                if (KnownIds.Add(id))
                {
                    Arriving[id] = now;
                    NetDiag.Write("Arrivée de n° " + id + " : connexion acceptée, synchronisation en cours.");
                }
            }
            // ConnectedClientsIds includes the server, so more known ids than connected ones minus
            // one means someone left. Example: connected {0, 3, 5} and known {3, 5, 7} give 3 > 2,
            // so 7 is removed and reported if it was still arriving.
            if (KnownIds.Count > connected.Count - 1)
            {
                var list = new List<ulong>();
                foreach (ulong id in KnownIds)
                    if (!Contains(connected, id)) list.Add(id);
                foreach (ulong id in list)
                {
                    KnownIds.Remove(id);
                    if (Arriving.Remove(id)) NetDiag.Write("Arrivée de " + WhoIs(id) + " : déconnecté AVANT la fin de sa synchronisation.");
                }
            }
            if (Arriving.Count > 0)
            {
                var stuck = new List<ulong>();
                foreach (KeyValuePair<ulong, float> kv in Arriving)
                    if (now - kv.Value > HostArrivalTimeout) stuck.Add(kv.Key);
                foreach (ulong id in stuck)
                {
                    Arriving.Remove(id);
                    NetDiag.Write("Arrivée de " + WhoIs(id) + " : toujours pas synchronisé après 3 min (brouillard probable).");
                }
            }
            // At most 500 entries per Tick, so a burst of errors is spread over several frames.
            for (int taken = 0; taken < 500 && Inbox.TryDequeue(out Captured c); taken++)
            {
                System.Threading.Interlocked.Decrement(ref inboxCount);
                string key = KeyOf(c);
                int n;
                HostCounts.TryGetValue(key, out n);
                HostCounts[key] = n = n + 1;
                // Only the first occurrence of a key is written, and at most 80 per window; later
                // occurrences are only counted.
                if (n == 1 && hostUnique < HostMaxUniquePerArrival)
                {
                    hostUnique++;
                    NetDiag.Write("[Hôte, pendant une arrivée] " + Truncate(Format(c), 1500));
                }
            }
            // The inbox fills only while arrivals are pending, so the window closes when the last
            // arrival is settled or times out.
            if (Arriving.Count == 0 && HostCounts.Count > 0) FlushHostRepeats();
        }

        private static void OnHostClientConnected(ulong id)
        {
            try
            {
                // Netcode connection callback on the host. It closes the arrival with its
                // duration, for example first seen at 100.0 and called at 112.34, which gives
                // "12.3 s".
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer || id == NetworkManager.ServerClientId) return;
                float t;
                if (Arriving.TryGetValue(id, out t))
                {
                    Arriving.Remove(id);
                    NetDiag.Write("Arrivée de " + WhoIs(id) + " : synchronisé en " + (Time.realtimeSinceStartup - t).ToString("0.0") + " s.");
                }
                if (Arriving.Count == 0) FlushHostRepeats();
            }
            catch (Exception) { }
        }

        private static void FlushHostRepeats()
        {
            // Only keys seen more than once are listed; single occurrences were already written as
            // they arrived.
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, int> kv in HostCounts)
                if (kv.Value > 1) sb.Append("\n  ").Append(kv.Value).Append(" × ").Append(kv.Key);
            if (sb.Length > 0) NetDiag.Write("[Hôte, pendant une arrivée] erreurs répétées :" + Truncate(sb.ToString(), 3000));
            // Reset so that the next arrival starts a fresh window with its own cap of 80.
            HostCounts.Clear();
            hostUnique = 0;
        }

        private static void ResetHost()
        {
            // Clearing handlerOn makes the next hosted game register again; Received and Names are
            // cleared at that point rather than here.
            handlerOn = null;
            Arriving.Clear();
            KnownIds.Clear();
        }

        private static bool Contains(IReadOnlyList<ulong> list, ulong id)
        {
            for (int i = 0; i < list.Count; i++) if (list[i] == id) return true;
            return false;
        }

        private static void OnReport(ulong sender, FastBufferReader reader)
        {
            try
            {
                // Reads fields in the same order Send writes them: kind byte, int32 length, then
                // the UTF-8 bytes.
                if (!ReceiveEnabled) return;
                int count;
                Received.TryGetValue(sender, out count);
                if (count >= HostMaxPerClient) return; // les suivants de ce joueur sont ignorés
                // Counted before parsing, so malformed messages also use up the sender's
                // allowance; the 600th is logged with the limit note, and later ones are dropped
                // silently.
                Received[sender] = ++count;
                byte kind;
                reader.ReadByteSafe(out kind);
                int len;
                reader.ReadValueSafe(out len);
                // Real messages are at most 900 bytes plus a "(i/n) " prefix, so 4096 leaves room
                // while rejecting absurd lengths; TryBeginRead then checks that the buffer really
                // holds len bytes before the unchecked reads.
                if (len < 0 || len > 4096) return;
                if (!reader.TryBeginRead(len)) return;
                var bytes = new byte[len];
                for (int i = 0; i < len; i++) reader.ReadByte(out bytes[i]);
                string text = Clean(Encoding.UTF8.GetString(bytes));
                if (kind == KHello)
                {
                    // HelloText puts the username before the first " | "; if the text starts with
                    // the separator, the whole text is used as the name.
                    int sep = text.IndexOf(" | ", StringComparison.Ordinal);
                    string name = sep > 0 ? text.Substring(0, sep) : text;
                    if (name.Length > 0) Names[sender] = Truncate(name, 40);
                }
                NetDiag.Write("[Joueur " + WhoIs(sender) + "] " + Label(kind) + " : " + text);
                if (kind == KNote) SyncGuard.HostCompare(text);
                if (count == HostMaxPerClient)
                    NetDiag.Write("[Joueur " + WhoIs(sender) + "] limite de " + HostMaxPerClient + " messages atteinte, la suite est ignorée.");
            }
            catch (Exception e) { WarnOnce("réception", e); }
        }

        private static string Label(byte kind)
        {
            // Unknown kinds fall through to "note", the same label as KNote.
            switch (kind)
            {
                case KHello: return "arrive";
                case KStep: return "étape";
                case KError: return "erreur";
                case KRepeat: return "erreurs répétées";
                case KCrash: return "CRASH PRÉCÉDENT";
                case KMemory: return "mémoire";
            }
            return "note";
        }

        private static string WhoIs(ulong id)
        {
            string remembered;
            // The name from the player's hello comes first; otherwise a matching controlled or
            // dead player script supplies the username; otherwise only the number is shown.
            if (Names.TryGetValue(id, out remembered) && !string.IsNullOrEmpty(remembered)) return remembered + " (n° " + id + ")";
            string fromHello;
            try
            {
                StartOfRound sor = StartOfRound.Instance;
                if (sor != null && sor.allPlayerScripts != null)
                    foreach (PlayerControllerB p in sor.allPlayerScripts)
                        if (p != null && p.actualClientId == id && (p.isPlayerControlled || p.isPlayerDead) && !string.IsNullOrEmpty(p.playerUsername))
                            return p.playerUsername + " (n° " + id + ")";
            }
            catch (Exception) { }
            return Names.TryGetValue(id, out fromHello) ? fromHello + " (n° " + id + ")" : "n° " + id;
        }

        private static string Clean(string s)
        {
            // Each newline gets four spaces of indentation so multi-line reports stay under their
            // log line; tabs become spaces and other control characters, including '\r', are
            // dropped. Example: "a\r\nb" becomes "a\n    b".
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                if (ch == '\n') sb.Append("\n    ");
                else if (ch == '\t') sb.Append(' ');
                else if (!char.IsControl(ch)) sb.Append(ch);
            }
            return sb.ToString();
        }

        // --- Joueur : capture, envoi, suivi des étapes visibles ---

        private static void ClientSide(NetworkManager nm)
        {
            // Order per Tick: start the session, handle approval once, hook scene events, note
            // network sync, drain errors, close the arrival, flush repeats and memory, then send.
            // Anything queued before approval waits in Outbox.
            if (!session) StartSession();
            if (!approved && IsApproved(nm))
            {
                approved = true;
                Step("connexion acceptée par l'hôte (n° " + nm.LocalClientId + ")");
                // The hello goes before the crash summary, so the host can name the player before
                // reading the crash.
                Queue(KHello, HelloText());
                if (crashReport != null) Queue(KCrash, crashReport);
            }
            // Hooks again if the scene manager instance changes.
            if (approved && !(nm.SceneManager is null) && !ReferenceEquals(nm.SceneManager, hookedScenes))
            {
                hookedScenes = nm.SceneManager;
                hookedScenes.OnSceneEvent += OnSceneEvent;
            }
            if (approved && !syncAnnounced && nm.IsConnectedClient)
            {
                syncAnnounced = true;
                Step("synchronisation réseau terminée");
            }
            DrainClientInbox();
            float now = Time.realtimeSinceStartup;
            // The arrival closes 90 s after the first ConnectPostfix. A last repeat flush and a
            // summary note are sent, and periodic memory lines start 300 s later.
            if (controlTaken && !arrivalClosed && now - controlAt > ArrivalTail)
            {
                arrivalClosed = true;
                FlushRepeats();
                Queue(KNote, "arrivée terminée : " + uniqueCount + " erreur(s) différente(s) pendant l'arrivée. " + MemoryLine());
                nextMemory = now + 300f;
            }
            if (now >= nextRepeatFlush)
            {
                // Repeats are flushed every 30 s during the arrival and every 120 s after it.
                nextRepeatFlush = now + (arrivalClosed ? 120f : 30f);
                FlushRepeats();
            }
            if (arrivalClosed && now >= nextMemory)
            {
                nextMemory = now + 300f;
                Queue(KMemory, MemoryLine());
            }
            if (approved) SendSome(nm);
        }

        private static bool IsApproved(NetworkManager nm)
        {
            // The server's own client is never treated as an approved remote player.
            if (nm.LocalClientId == NetworkManager.ServerClientId) return false;
            if (!isApprovedResolved)
            {
                isApprovedResolved = true;
                try
                {
                    MethodInfo getter = AccessTools.PropertyGetter(typeof(NetworkClient), "IsApproved");
                    if (!(getter is null))
                        isApprovedGetter = AccessTools.MethodDelegate<Func<NetworkClient, bool>>(getter);
                }
                catch (Exception) { }
            }
            if (isApprovedGetter is null) return true; // propriété absente : le joueur est considéré comme accepté
            NetworkClient client = nm.LocalClient;
            return !(client is null) && isApprovedGetter(client);
        }

        private static void StartSession()
        {
            session = true;
            // Resets per-session client state; crashReport is left alone so an unsent crash
            // survives into the next join.
            approved = syncAnnounced = controlTaken = arrivalClosed = capNoted = false;
            sessionStart = Time.realtimeSinceStartup;
            nextRepeatFlush = sessionStart + 30f;
            // float.MaxValue holds back memory lines until the arrival closes and sets a real
            // time.
            nextMemory = float.MaxValue;
            dropped = stepCount = uniqueCount = sentCount = 0;
            lastStep = "début de la connexion";
            Outbox.Clear();
            Counts.Clear();
            CountsSent.Clear();
            ClearInbox();
            // Set here and not only at the end of Tick, so errors raised during the first frame of
            // the session are captured.
            capturing = true;
        }

        private static void EndSession()
        {
            session = false;
            capturing = false;
            // Unsubscribing errors are ignored; the reference is cleared either way so the next
            // session hooks again.
            if (!(hookedScenes is null)) { try { hookedScenes.OnSceneEvent -= OnSceneEvent; } catch (Exception) { } hookedScenes = null; }
            Outbox.Clear();
            ClearInbox();
        }

        private static void DrainClientInbox()
        {
            // First occurrences are queued as KError, up to 150 per session. CountsSent starts at
            // 1 even when the cap blocks the message, so repeats report only the extra ones.
            // Example: an error seen 5 times gives one KError, then "+4 × key" at the next flush.
            for (int taken = 0; taken < 500 && Inbox.TryDequeue(out Captured c); taken++)
            {
                System.Threading.Interlocked.Decrement(ref inboxCount);
                string key = KeyOf(c);
                int n;
                Counts.TryGetValue(key, out n);
                Counts[key] = n = n + 1;
                if (n == 1)
                {
                    CountsSent[key] = 1;
                    if (uniqueCount < MaxUniqueErrors)
                    {
                        uniqueCount++;
                        Queue(KError, Truncate(Format(c), 1800));
                    }
                }
            }
        }

        private static void FlushRepeats()
        {
            var sb = new StringBuilder();
            var changed = new List<string>();
            // Each line is "+delta × key", where the delta counts occurrences since the last
            // report of that key. Only keys actually appended are marked as sent, so those cut off
            // by the size limit wait for a later pass.
            foreach (KeyValuePair<string, int> kv in Counts)
            {
                int sent;
                CountsSent.TryGetValue(kv.Key, out sent);
                if (kv.Value <= sent) continue;
                changed.Add(kv.Key);
                sb.Append("+").Append(kv.Value - sent).Append(" × ").Append(kv.Key).Append('\n');
                if (sb.Length > 2500) break; // le reste au passage suivant
            }
            foreach (string key in changed) CountsSent[key] = Counts[key];
            // The text may exceed 900 bytes; Queue then splits it.
            if (sb.Length > 0) Queue(KRepeat, sb.ToString().TrimEnd('\n'));
        }

        internal static void ClientNote(string text)
        {
            // Entry point for other code to send a note; ignored outside a session or with sending
            // off.
            if (!session || !SendEnabled) return;
            Queue(KNote, text);
        }

        // --- Étapes de l'arrivée du joueur ---

        private static void Step(string what)
        {
            // Time is relative to session start, for example 12.34 s gives "12.3 s : ..."; after
            // 40 steps only lastStep is updated.
            lastStep = what;
            if (!session || stepCount >= MaxSteps) return;
            stepCount++;
            float at = Time.realtimeSinceStartup - sessionStart;
            Queue(KStep, at.ToString("0.0") + " s : " + what);
        }

        private static void Queue(byte kind, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Anonymized before measuring, since the replacements change the byte length.
            text = Anonymize(text);
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            if (bytes.Length <= ChunkBytes)
            {
                Push(kind, text);
                return;
            }
            // Les caractères accentués coûtent 2 ou 3 octets : on ne coupe jamais en plein milieu d'un caractère.
            var parts = new List<string>();
            int start = 0;
            while (start < bytes.Length)
            {
                // Backs off while the byte at the cut point is a UTF-8 continuation byte
                // (10xxxxxx). Example: 2000 bytes with no multi-byte character at the cuts give
                // parts of 900, 900 and 200, sent as "(1/3) ", "(2/3) ", "(3/3) ".
                int len = Math.Min(ChunkBytes, bytes.Length - start);
                while (len > 0 && start + len < bytes.Length && (bytes[start + len] & 0xC0) == 0x80) len--;
                parts.Add(Encoding.UTF8.GetString(bytes, start, len));
                start += len;
            }
            for (int i = 0; i < parts.Count; i++) Push(kind, "(" + (i + 1) + "/" + parts.Count + ") " + parts[i]);
        }

        private static void Push(byte kind, string text)
        {
            // Overflowing messages are dropped, not queued; dropped only keeps count.
            if (Outbox.Count >= MaxOutbox) { dropped++; return; }
            Outbox.Enqueue(new Outgoing { Kind = kind, Text = text });
        }

        private static void SendSome(NetworkManager nm)
        {
            // Peeks and dequeues only after a successful send, so a failed message is retried next
            // Tick; after three failures in a row it is discarded so the queue can move on.
            CustomMessagingManager cmm = nm.CustomMessagingManager;
            if (cmm is null) return;
            for (int sent = 0; sent < MaxPerFrame && Outbox.Count > 0; sent++)
            {
                // At 399 sent, the cap note uses the last slot without being counted, and
                // everything still queued is discarded.
                if (sentCount >= MaxMessagesPerSession - 1)
                {
                    if (!capNoted)
                    {
                        capNoted = true;
                        Send(cmm, KNote, "limite de " + MaxMessagesPerSession + " messages atteinte pour cette partie, la suite n'est pas envoyée.");
                    }
                    Outbox.Clear();
                    return;
                }
                Outgoing o = Outbox.Peek();
                if (!Send(cmm, o.Kind, o.Text))
                {
                    if (++sendFailures >= 3) { Outbox.Dequeue(); sendFailures = 0; } // destinataire injoignable : on ne tente pas ad infinitum
                    return;
                }
                Outbox.Dequeue();
                sendFailures = 0;
                sentCount++;
                // The crash is marked sent only when no KCrash part is left in the queue, meaning
                // its last chunk has gone out.
                if (o.Kind == KCrash && crashReport != null && !OutboxHas(KCrash)) MarkCrashHandled(); // dernier morceau du crash envoyé
            }
        }

        private static bool OutboxHas(byte kind)
        {
            foreach (Outgoing o in Outbox) if (o.Kind == kind) return true;
            return false;
        }

        private static bool Send(CustomMessagingManager cmm, byte kind, string text)
        {
            // Buffer size is the payload plus 16, which covers the 1-byte kind and 4-byte length.
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            var writer = new FastBufferWriter(bytes.Length + 16, Unity.Collections.Allocator.Temp);
            try
            {
                writer.WriteByteSafe(kind);
                int len = bytes.Length;
                writer.WriteValueSafe(len);
                if (!writer.TryBeginWrite(bytes.Length)) return false;
                for (int i = 0; i < bytes.Length; i++) writer.WriteByte(bytes[i]);
                // ReliableSequenced keeps order, so the numbered parts of a split message reach
                // the host in sequence.
                cmm.SendNamedMessage(MessageName, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                return true;
            }
            catch (Exception e) { WarnOnce("envoi", e); return false; }
            finally { writer.Dispose(); }
        }

        private static void OnSceneEvent(SceneEvent e)
        {
            try
            {
                // Only scene events about the local client, and only until the arrival closes;
                // each counts toward MaxSteps.
                if (!session || arrivalClosed || e is null) return;
                NetworkManager nm = NetworkManager.Singleton;
                if (nm != null && e.ClientId != nm.LocalClientId) return;
                Step("scène : " + e.SceneEventType + (string.IsNullOrEmpty(e.SceneName) ? "" : " " + e.SceneName));
            }
            catch (Exception) { }
        }

        // --- Jalons : annonces du jeu pendant l'arrivée du joueur ---

        private static bool InArrival
        {
            // The patched game methods also run on the host; excluding the server keeps the host
            // from recording steps.
            get
            {
                if (!session || arrivalClosed) return false;
                NetworkManager nm = NetworkManager.Singleton;
                return nm != null && !nm.IsServer;
            }
        }

        private static void SafeStep(string what)
        {
            try { if (InArrival) Step(what); }
            catch (Exception) { }
        }

        /// <summary>
        /// These prefixes take no parameters and return void, so the original method always runs
        /// after them.
        /// </summary>
        private static void PlayerConnectedPrefix() =>
            SafeStep("l'hôte annonce un joueur connecté (OnPlayerConnectedClientRpc)");

        private static void ConnectPrefix() => SafeStep("prise en main du personnage : début");

        private static void ConnectPostfix()
        {
            try
            {
                if (!InArrival) return;
                Step("prise en main du personnage : terminée");
                // Only the first takeover sets controlAt, which starts the 90 s arrival tail.
                if (!controlTaken) { controlTaken = true; controlAt = Time.realtimeSinceStartup; }
            }
            catch (Exception) { }
        }

        private static void HeldPrefix() =>
            SafeStep("confirmation envoyée : objets déjà tenus (SyncAlreadyHeldObjects, attendue par LobbyControl)");

        private static void LevelsPrefix() =>
            SafeStep("confirmation envoyée : niveaux des joueurs (SyncAllPlayerLevels, attendue par LobbyControl)");

        private static void ValuesPrefix() =>
            SafeStep("confirmation envoyée : valeurs du joueur (SendNewPlayerValues)");

        private static void DisconnectPrefix()
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                // Runs before the game disconnects, while messages can still leave; pending errors
                // and repeats are gathered first.
                if (!session || nm == null || nm.IsServer || !approved) return;
                CustomMessagingManager cmm = nm.CustomMessagingManager;
                if (cmm is null) return;
                DrainClientInbox();
                FlushRepeats();
                string when = arrivalClosed ? "pendant la partie" : "AVANT la fin de son arrivée (dernière étape : " + lastStep + ")";
                // Pushed directly, skipping Queue's splitting, so the note goes out as one
                // message.
                Push(KNote, "quitte la partie " + when + ", après " + (Time.realtimeSinceStartup - sessionStart).ToString("0") + " s. " + MemoryLine());
                int sent;
                // Sends at once, up to 30 messages and bypassing MaxPerFrame, since no later Tick
                // will send them; it stops at the first failure and sends no cap note.
                for (sent = 0; Outbox.Count > 0 && sent < 30 && sentCount < MaxMessagesPerSession; sent++)
                {
                    Outgoing o = Outbox.Dequeue();
                    if (!Send(cmm, o.Kind, o.Text)) break;
                    sentCount++;
                }
            }
            catch (Exception) { }
        }

        private static string HelloText()
        {
            // The username must come first: OnReport takes the name from before the first " | ".
            // Each system query is guarded and falls back to "?".
            string name = "?";
            try { if (GameNetworkManager.Instance != null && !string.IsNullOrEmpty(GameNetworkManager.Instance.username)) name = GameNetworkManager.Instance.username; }
            catch (Exception) { }
            string gpu = "?";
            try { gpu = SystemInfo.graphicsDeviceName + " (" + SystemInfo.graphicsMemorySize + " Mo)"; } catch (Exception) { }
            return name + " | PeldaRex 1.3.0 | mods : " + ModFingerprint() + " | " +
                   MemoryLine() + " | " + SystemInfo.operatingSystem + " | carte graphique " + gpu;
        }

        internal static string ModFingerprint()
        {
            try
            {
                // Entries are "GUID@Version", sorted ordinally, so the fingerprint does not depend
                // on plugin load order; the same set gives the same value on host and client.
                var guids = new List<string>();
                foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                    if (!(info is null) && !(info.Metadata is null))
                        guids.Add(info.Metadata.GUID + "@" + info.Metadata.Version);
                guids.Sort(StringComparer.Ordinal);
                uint h = 2166136261u;
                foreach (string g in guids)
                {
                    // Each character is XORed into the 32-bit hash, which is then multiplied with
                    // wraparound. A newline is mixed in after every entry so entry boundaries
                    // affect the result, and the value is printed as 8 hex digits.
                    for (int i = 0; i < g.Length; i++) { h ^= g[i]; h *= 16777619u; }
                    h ^= '\n'; h *= 16777619u;
                }
                return guids.Count + " chargés, empreinte " + h.ToString("X8");
            }
            catch (Exception) { return "?"; }
        }

        private static string MemoryLine()
        {
            // Each part is independent and falls back to "?" on failure; systemMemorySize is in
            // megabytes, so 16384 gives "16 Go".
            string ram = "?"; try { ram = Go(Process.GetCurrentProcess().WorkingSet64); } catch (Exception) { }
            string unity = "?"; try { unity = Go(Profiler.GetTotalAllocatedMemoryLong()) + " alloués / " + Go(Profiler.GetTotalReservedMemoryLong()) + " réservés"; } catch (Exception) { }
            string sys = "?"; try { sys = (SystemInfo.systemMemorySize / 1024f).ToString("0.#") + " Go"; } catch (Exception) { }
            return "mémoire du jeu " + ram + " (Unity " + unity + "), RAM du PC " + sys;
        }

        /// <summary>
        /// 1073741824 is 2^30 bytes; for example 3221225472 gives "3.0 Go", with the current
        /// culture's decimal separator.
        /// </summary>
        private static string Go(long bytes) => (bytes / 1073741824d).ToString("0.0") + " Go";

        private static string KeyOf(Captured c)
        {
            // Only the trimmed first line, cut to 160 characters, together with the source forms
            // the key, so errors differing only in their stack trace are grouped. Example: "[ModA]
            // NullReferenceException: ..." with any trace below.
            string t = c.Text ?? "";
            int nl = t.IndexOf('\n');
            string line = (nl >= 0 ? t.Substring(0, nl) : t).Trim();
            return "[" + c.Source + "] " + Truncate(line, 160);
        }

        private static string Format(Captured c)
        {
            // Fatal takes precedence over Error; anything else is a warning. At most 14 lines are
            // kept, with an ellipsis line when more were cut.
            string sev = (c.Level & LogLevel.Fatal) != 0 ? "Fatal" : (c.Level & LogLevel.Error) != 0 ? "Erreur" : "Avert.";
            string[] lines = (c.Text ?? "").Replace("\r", "").Split('\n');
            var sb = new StringBuilder();
            for (int i = 0; i < lines.Length && i < 14; i++) { if (i > 0) sb.Append('\n'); sb.Append(lines[i]); }
            if (lines.Length > 14) sb.Append("\n…");
            return "[" + c.When.ToString("HH:mm:ss") + "] [" + sev + " : " + c.Source + "] " + sb;
        }

        /// <summary>
        /// Null gives an empty string; a cut result is max + 1 characters because of the ellipsis.
        /// </summary>
        private static string Truncate(string s, int max) => s is null ? "" : (s.Length > max ? s.Substring(0, max) + "…" : s);

        private static string Anonymize(string s)
        {
            try
            {
                // Computed once per run; the profile path is kept in both backslash and slash
                // forms because logs may use either.
                if (anonUser is null)
                {
                    string folder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) ?? "";
                    anonFrom1 = folder;
                    anonFrom2 = folder.Replace('\\', '/');
                    anonUser = Environment.UserName ?? "";
                }
                // The profile folder is replaced before the user name, so a path becomes
                // %USERPROFILE% instead of keeping a partial path around <utilisateur>. The length
                // guards skip very short values that would match too widely.
                if (anonFrom1.Length > 3)
                {
                    s = ReplaceIgnoreCase(s, anonFrom1, "%USERPROFILE%");
                    s = ReplaceIgnoreCase(s, anonFrom2, "%USERPROFILE%");
                }
                if (anonUser.Length >= 3) s = ReplaceIgnoreCase(s, anonUser, "<utilisateur>");
            }
            catch (Exception) { }
            return s;
        }

        private static string ReplaceIgnoreCase(string s, string from, string to)
        {
            if (string.IsNullOrEmpty(from)) return s;
            var sb = new StringBuilder();
            int at = 0, found;
            // Ordinal case-insensitive scan; at stays 0 only when there is no match, and then the
            // original string is returned unchanged.
            while ((found = s.IndexOf(from, at, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                sb.Append(s, at, found - at).Append(to);
                at = found + from.Length;
            }
            if (at == 0) return s;
            sb.Append(s, at, s.Length - at);
            return sb.ToString();
        }

        /// <summary>
        /// Cherche le dernier crash du jeu (dossier Crashes du cache, moins de 7 jours) et prépare son résumé
        /// s'il n'a pas encore été envoyé. Appelé depuis Apply.
        /// </summary>
        private static void FindLastCrash()
        {
            // Picks the Crash_* folder written most recently and ignores it if it is older than 7
            // days.
            string dir = Path.Combine(Application.temporaryCachePath, "Crashes");
            if (!Directory.Exists(dir)) return;
            DirectoryInfo last = null;
            foreach (DirectoryInfo d in new DirectoryInfo(dir).GetDirectories("Crash_*"))
                if (last is null || d.LastWriteTimeUtc > last.LastWriteTimeUtc) last = d;
            if (last is null || (DateTime.UtcNow - last.LastWriteTimeUtc).TotalDays > 7) return;
            // The state file has two lines: the crash last sent to a host, then the crash last
            // written to the local log. Each action happens once per crash. Example: "Crash_A"
            // then "Crash_B" with Crash_B newest means nothing is logged again, but crashReport is
            // set so it is sent.
            string[] lines = File.Exists(statePath) ? File.ReadAllLines(statePath) : new string[0];
            stateSent = lines.Length > 0 ? lines[0].Trim() : "";
            stateWritten = lines.Length > 1 ? lines[1].Trim() : "";
            if (stateSent == last.Name && stateWritten == last.Name) return;
            var sb = new StringBuilder();
            // The date uses local time.
            sb.Append("crash du ").Append(last.LastWriteTime.ToString("dd/MM/yyyy HH:mm:ss")).Append(" (").Append(last.Name).Append(")\n");
            string err = Path.Combine(last.FullName, "error.log");
            if (File.Exists(err)) sb.Append("error.log :\n").Append(ReadHead(err, 3500)).Append('\n');
            string player = Path.Combine(last.FullName, "Player.log");
            if (File.Exists(player)) sb.Append("Player.log du crash :\n").Append(CrashExcerpt(ReadTailText(player, 128 * 1024)));
            string text = Anonymize(sb.ToString().Replace("\r", ""));
            crashId = last.Name;
            if (stateWritten != last.Name)
            {
                NetDiag.Write("Dernier crash de ce PC, trouvé au lancement (envoyé à l'hôte si ce PC rejoint une partie) :\n" + text);
                stateWritten = last.Name;
                SaveState();
            }
            if (stateSent != last.Name) crashReport = text;
        }

        private static void SaveState()
        {
            // Both lines are always rewritten together; write errors are ignored.
            try { File.WriteAllText(statePath, stateSent + "\n" + stateWritten + "\n"); }
            catch (Exception) { }
        }

        private static void MarkCrashHandled()
        {
            // crashReport is cleared even without an id, so the crash is not queued again in later
            // sessions.
            if (crashId != null) { stateSent = crashId; SaveState(); }
            crashReport = null;
        }

        private static string ReadHead(string path, int maxChars)
        {
            // FileShare.ReadWrite allows reading a file another process still has open for
            // writing; at most maxChars characters are read from the start.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new StreamReader(fs, Encoding.UTF8))
            {
                var buf = new char[maxChars];
                int n = r.ReadBlock(buf, 0, maxChars);
                return new string(buf, 0, n);
            }
        }

        private static string CrashExcerpt(string text)
        {
            string[] lines = text.Replace("\r", "").Split('\n');
            int crash = -1;      // ligne "Crash!!!" du gestionnaire de crash
            int stackLine = -1;   // dernier "OUTPUTTING STACK TRACE" : la pile du crash
            // Scans from the end and stops at the last "Crash!!!" line, so the stack trace header
            // is taken only from that crash line onward.
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                if (stackLine < 0 && lines[i].Contains("OUTPUTTING STACK TRACE")) stackLine = i;
                if (lines[i].Contains("Crash!!!")) { crash = i; break; }
            }
            var excerpt = new List<string>();
            if (crash >= 0)
            {
                // Les lignes qui précèdent le crash : ce que le jeu faisait juste avant.
                var activity = new List<string>();
                // Up to 25 meaningful lines from the 60 before the crash, then the crash line
                // itself.
                for (int i = Math.Max(0, crash - 60); i < crash; i++)
                    if (Meaningful(lines[i])) activity.Add(lines[i]);
                if (activity.Count > 25) activity = activity.GetRange(activity.Count - 25, 25);
                excerpt.AddRange(activity);
                excerpt.Add(lines[crash]);
            }
            if (stackLine >= 0)
            {
                excerpt.Add(lines[stackLine]);
                // The header is followed by up to 30 meaningful frames, skipping those without a
                // function name.
                for (int i = 0, n = stackLine + 1; n < lines.Length && i < 30; n++)
                {
                    if (!Meaningful(lines[n]) || lines[n].Contains("(function-name not available)")) continue;
                    excerpt.Add(lines[n]);
                    i++;
                }
            }
            // With neither marker found, the last 60 meaningful lines of the final 200 are used
            // instead.
            if (excerpt.Count == 0)
            {
                for (int i = Math.Max(0, lines.Length - 200); i < lines.Length; i++)
                    if (Meaningful(lines[i])) excerpt.Add(lines[i]);
                if (excerpt.Count > 60) excerpt = excerpt.GetRange(excerpt.Count - 60, 60);
            }
            string result = string.Join("\n", excerpt.ToArray());
            // Keeps the last 5000 characters, where the crash detail sits.
            return result.Length > 5000 ? result.Substring(result.Length - 5000) : result;
        }

        private static bool Meaningful(string line)
        {
            // Blank lines and symbol-loading noise do not count as meaningful.
            if (string.IsNullOrEmpty(line) || line.Trim().Length == 0) return false;
            return line.IndexOf("SymType:", StringComparison.Ordinal) < 0
                && line.IndexOf("SymGetSymFromAddr64", StringComparison.Ordinal) < 0
                && line.IndexOf("SymInit:", StringComparison.Ordinal) < 0;
        }

        private static string ReadTailText(string path, int maxBytes)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Reads only the last maxBytes of the file; the loop handles short reads and stops
                // early if the file shrinks.
                long where = Math.Max(0L, fs.Length - maxBytes);
                fs.Seek(where, SeekOrigin.Begin);
                var raw = new byte[fs.Length - where];
                int got = 0;
                while (got < raw.Length)
                {
                    int c = fs.Read(raw, got, raw.Length - got);
                    if (c <= 0) break;
                    got += c;
                }
                return Encoding.UTF8.GetString(raw, 0, got);
            }
        }

        private static string ReadTail(string path, int maxLines, int maxChars)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                long where = Math.Max(0L, fs.Length - 64 * 1024);
                fs.Seek(where, SeekOrigin.Begin);
                var raw = new byte[fs.Length - where];
                int got = 0;
                while (got < raw.Length)
                {
                    int c = fs.Read(raw, got, raw.Length - got);
                    if (c <= 0) break;
                    got += c;
                }
                string[] lines = Encoding.UTF8.GetString(raw, 0, got).Replace("\r", "").Split('\n');
                int from = Math.Max(0, lines.Length - maxLines);
                string text = string.Join("\n", lines, from, lines.Length - from);
                return text.Length <= maxChars ? text : text.Substring(text.Length - maxChars);
            }
        }
    }
}
