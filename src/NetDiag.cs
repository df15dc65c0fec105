/*
 * Records Netcode diagnostics in a text log under the BepInEx root, using Harmony hooks on prefab
 * registration, prefab lookup for received objects, spawning, despawning and the main menu's
 * Start. The menu hook dumps the known prefab list once and wires connect and disconnect logging.
 * AddPostfix notes prefabs registered while the network is already running, and ToSpawnPostfix
 * counts hashes this process could not instantiate. On the server, SpawnPrefix uses both records
 * to narrow which clients an undeclared or late-registered prefab is sent to. The hooks share
 * static dictionaries and sets keyed by prefab hash or network object id, and Write produces
 * nothing until EnsureLog has set the log path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    // ======================================================================
    //  Diagnostic réseau : note les modèles réseau connus au menu, ceux
    //  ajoutés pendant la partie (avec le mod d'origine), les objets
    //  inconnus reçus, et les objets animés retirés juste après leur
    //  apparition. Côté hôte, n'envoie plus aux joueurs les objets qu'ils
    //  ne peuvent pas créer.
    //  Écrit dans BepInEx\PeldaRex-reseau.log.
    // ======================================================================
    internal static class NetDiag
    {
        /// <summary>
        /// Set once by EnsureLog; while it is null, Write drops every line and EnsureLog still has
        /// its work to do.
        /// </summary>
        static string logPath;
        /// <summary>
        /// Set in Apply and written by MenuPostfix; the file is overwritten on each run, not
        /// appended.
        /// </summary>
        static string dumpPath;
        /// <summary>
        /// Keeps the prefab dump to one per process, even when the menu is entered again.
        /// </summary>
        static bool menuDumped;
        /// <summary>
        /// Connection handlers are attached once, to the first NetworkManager found at the menu.
        /// </summary>
        static bool callbacksHooked;
        /// <summary>
        /// Resolved by reflection in Apply and optional: when it is null, HasHandler reports false
        /// and prefabs served only by a handler count as undeclared.
        /// </summary>
        static MethodInfo containsHandler;
        /// <summary>
        /// Counts despawns that lived under 2 s; once it passes 20, DespawnPrefix stops writing
        /// them.
        /// </summary>
        static int _quickAnimated;
        /// <summary>
        /// Null means not yet looked up, and typeof(void) marks a failed lookup so the search by
        /// name is not repeated on every spawn.
        /// </summary>
        static Type animatorType;

        // ---------------------------------------------------------------
        //  Journal ouvert au lancement ; l'ancien passe dans "-prev.log".
        //  Avec --lab-instance N (N ≥ 2) sur la ligne de commande, chaque
        //  instance a son journal : "-2", "-3"…
        // ---------------------------------------------------------------
        internal static void EnsureLog()
        {
            // Idempotent: later calls return at once and leave the first path and rotation in
            // place.
            if (logPath != null)
                return;
            var numero = "";
            var args = Environment.GetCommandLineArgs();
            // Only the first exact occurrence of the switch is used.
            int i = Array.IndexOf(args, "--lab-instance");
            // The suffix is added only for a valid integer N of 2 or more. For example,
            // "--lab-instance 3" gives PeldaRex-reseau-3.log, while 1, a missing value or
            // text gives no suffix.
            if (i >= 0 && i + 1 < args.Length
                       && int.TryParse(args[i + 1], out int n) && n >= 2)
                numero = "-" + n;
            logPath = Path.Combine(BepInEx.Paths.BepInExRootPath,
                                   "PeldaRex-reseau" + numero + ".log");
            // Keeps one previous log. An older -prev file is deleted first so that File.Move does
            // not fail on an existing target. Any IO error is swallowed, and new lines are then
            // appended to the old file.
            try
            {
                if (File.Exists(logPath))
                {
                    var prev = Path.Combine(BepInEx.Paths.BepInExRootPath,
                                            "PeldaRex-reseau" + numero + "-prev.log");
                    if (File.Exists(prev))
                        File.Delete(prev);
                    File.Move(logPath, prev);
                }
            }
            catch (Exception) { }
            // The first line of each run gives the local start time followed by a fixed build
            // banner. It is written here because logPath is now set.
            Write("Lancement du jeu (" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "), "
                + "PeldaRex 1.3.0 (1.3.0 (build v31c du 18 nov. 2026, candidate de publication, pas encore testée en essai complet ; effet de météo progressive reçu en retard chez le joueur (B-360) ; oiseau retiré du réseau sourd aux bruits (B-357) ; coup sur un monstre sans cri (B-356) ; position décidée par le serveur pas envoyée par un joueur (B-355) ; téléportation de la Mistress (B-352) ; copie de l'objet ramassé sans agent de déplacement (B-350) ; boîte cadeau des mods sans son d'ouverture (B-349) ; larme de lune arrivée après le départ de la lune (B-348) ;bouches d’aération détruites retirées au déchargement (B-347) ; sources sans son lancées à la pose (B-344) ; renard : bruit de la langue (B-342) ; Baboon Hawk mis au repos avant son démarrage (B-241) ; neige : terrain remis avec sa couche de rendu d’origine (B-255) ; monstres posés sur le sol de navigation à l'apparition (B-341) ; LethalCCTV ne repose plus coffres et console en quittant (B-340) ; sous-émetteurs de particules cohérents (B-339) ; explosions de CodeRebirth : distance mesurée pour toutes les formes (B-251) ; sons cachés de Biodiversity chargés à l'ouverture du paquet (C-0054 refait, ne touche plus le code générique partagé) ; campagne de Wesley active dès le lancement (liste lue au premier usage) ; écrans du vaisseau synchronisés chez le joueur (B-337) ; console et coffres de Y4NGZ dans les grottes (B-323 relief) ; diagnostic des objets réseau détruits juste après leur création ; sons cachés de Biodiversity (B-309), sons du Poltergeist (B-334), balai du Butler ; objets des autres contrats de Lategame Upgrades jamais envoyés au réseau (B-332) ; sons vides d'étourdissement et de poche (B-257) ; bas de l'ascenseur de la Mineshaft pour Y4NGZ (B-323) ; effet VFX de la Creepy Doll ; campagne de Wesley avec LethalConstellations (B-318) ; remises du magasin après LCGoldScrapMod (B-333) ; lampes et points de passage détruits pendant la génération retirés avant l'allumage (B-331) ; manuel du Cruiser hors de la sauvegarde de DawnLib (B-329) ; mention IA dans la DLL (B-321) ; lot 21 : plugin « avant les autres mods » (scrap, serpent, turbo sans erreur au lancement, B-326), roulette sans avertissement HarmonyX (B-327) ; lot 20 : mise de la roulette LethalCasino (sans Compat) ; lot 19 : sons d'ambiance d'une autre lune, corps caché par un Démogorgon (B-320), icônes RuntimeIcons d'objets détruits (B-189), Butler et joueur sorti (B-311), porte du Foyer pour ImmersiveEntrance (B-302), sortie de secours reposée (B-322), console LethalCCTV avec la vue des joueurs (B-299) et sans cosmétiques devant (B-304), secteur LethalConstellations au chargement (B-324), colère du Bracken, Menstalker, boîtes de scan, zone d’écho, son d’état vide, chat NeedyCats, réserve du transport LAN ; lot 18 : Masked Compagnie, Watcher (attente du corps sans limite), LegDay, bâton, orage, Foxy, vapeur Frailty, noms du log ; pas encore testé))");
        }

        // ---------------------------------------------------------------
        //  Pose des sondes.
        // ---------------------------------------------------------------
        public static bool Apply(Harmony harmony)
        {
            // Opening the log first means lines from hooks that fire early still reach the file.
            EnsureLog();
            dumpPath = Path.Combine(BepInEx.Paths.BepInExRootPath,
                                    "PeldaRex-prefabs.txt");

            // The exact parameter type is given so that no other Add overload is picked.
            var mAdd = AccessTools.Method(typeof(NetworkPrefabs), "Add",
                new[] { typeof(NetworkPrefab) });
            var mGet = AccessTools.Method(typeof(NetworkSpawnManager), "GetNetworkObjectToSpawn");
            var mSpawn = AccessTools.Method(typeof(NetworkObject), "SpawnInternal");
            var mMenu = AccessTools.Method(typeof(MenuManager), "Start");
            containsHandler = AccessTools.Method(typeof(NetworkPrefabHandler),
                "ContainsHandler", new[] { typeof(uint) });
            // Returns false without patching anything when any of the four required methods is
            // missing. The handler lookup is not part of this check.
            if (mAdd == null || mGet == null || mSpawn == null || mMenu == null)
                return false;

            harmony.Patch(mAdd, postfix: new HarmonyMethod(typeof(NetDiag), nameof(AddPostfix)));
            harmony.Patch(mGet, postfix: new HarmonyMethod(typeof(NetDiag), nameof(ToSpawnPostfix)));
            // SpawnInternal gets both a prefix and a postfix. The prefix sets the visibility rule
            // before the spawn runs, and the postfix records spawn time only once IsSpawned is
            // true.
            harmony.Patch(mSpawn, prefix: new HarmonyMethod(typeof(NetDiag), nameof(SpawnPrefix)));
            harmony.Patch(mMenu, postfix: new HarmonyMethod(typeof(NetDiag), nameof(MenuPostfix)));
            harmony.Patch(mSpawn, postfix: new HarmonyMethod(typeof(NetDiag), nameof(SpawnPostfix)));
            // Objets animés posés puis retirés en moins de 2 s.
            var mDespawn = AccessTools.Method(typeof(NetworkSpawnManager), "OnDespawnObject");
            // Optional: without this hook, spawn times of animated objects are still stored but
            // never reported.
            if (mDespawn != null)
                harmony.Patch(mDespawn, prefix: new HarmonyMethod(typeof(NetDiag), nameof(DespawnPrefix)));

            return true;
        }

        // ---------------------------------------------------------------
        //  Au menu : branche les rappels de connexion et écrit, une seule
        //  fois, la liste des modèles réseau connus.
        // ---------------------------------------------------------------
        private static void MenuPostfix()
        {
            try
            {
                var nm = NetworkManager.Singleton;
                // With no manager yet, both the hooking and the dump are tried again at the next
                // menu Start.
                if (nm == null)
                    return;
                // Called before the dump check so it is retried on each menu visit until a manager
                // exists.
                HookCallbacks(nm);
                if (menuDumped)
                    return;
                // The flag is set before the work, so a failed dump is not retried.
                menuDumped = true;
                var lignes = new List<string>();
                foreach (var prefab in nm.NetworkConfig.Prefabs.Prefabs)
                {
                    if (prefab == null)
                        continue;
                    var go = prefab.Prefab;
                    // One tab-separated line per prefab: hash, object name or "?", and the mod
                    // found by ModOf.
                    lignes.Add(prefab.SourcePrefabGlobalObjectIdHash.ToString()
                        + "\t" + (go != null ? go.name : "?") + "\t" + ModOf(go));
                }
                // Ordinal sort compares the hashes as text, not as numbers, so "10" comes before
                // "9".
                lignes.Sort(StringComparer.Ordinal);
                File.WriteAllText(dumpPath, "# hash\tnom\tmod — modèles réseau connus au menu ("
                    + lignes.Count + ")\n" + string.Join("\n", lignes) + "\n");
                Write("Menu : " + lignes.Count + " modèles réseau connus, liste écrite dans PeldaRex-prefabs.txt.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Diagnostic réseau (menu) : " + e.Message);
            }
        }

        static void HookCallbacks(NetworkManager nm)
        {
            if (callbacksHooked)
                return;
            callbacksHooked = true;
            // Logs only on the server and ignores client id 0, Netcode's server client id, so the
            // host's own connection is not reported.
            nm.OnClientConnectedCallback += id =>
            {
                // Reads the singleton at event time rather than capturing nm.
                var q = NetworkManager.Singleton;
                if (q != null && q.IsServer && id != 0)
                    Write("Joueur connecté : id réseau " + id + " (" + Where() + ").");
            };
            nm.OnClientDisconnectCallback += id =>
            {
                var q = NetworkManager.Singleton;
                if (q != null && q.IsServer && id != 0)
                    Write("Joueur déconnecté : id réseau " + id + " (" + Where() + ").");
            };
        }

        /// <summary>
        /// Runs after NetworkPrefabs.Add and reports only registrations made while the manager is
        /// listening. Registrations before a session starts are skipped.
        /// </summary>
        static void AddPostfix(NetworkPrefab networkPrefab)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsListening || networkPrefab == null)
                    return;
                uint hash = networkPrefab.SourcePrefabGlobalObjectIdHash;
                var go = networkPrefab.Prefab;
                string nom = go != null ? go.name : "?";
                string mod = ModOf(go);
                // When no component names a mod, the call stack is searched for the mod that made
                // the Add call.
                if (mod == "?")
                    mod = CallerMod();
                if (nm.IsServer)
                {
                    // Joueurs déjà connectés au moment de la déclaration.
                    Late[hash] = new LateInfo { Name = nom, Mod = mod, Clients = new HashSet<ulong>(nm.ConnectedClientsIds) };
                }
                string ligne = "Modèle réseau ajouté PENDANT la partie (" + (nm.IsServer ? "hôte" : "joueur")
                    + ", " + Where() + ") : " + nom + " [" + hash + "], mod : " + mod + ".";
                Write(ligne);
                Plugin.Log.LogWarning(ligne);
                // Links this registration to earlier failed lookups of the same hash counted by
                // ToSpawnPostfix.
                if (Missing.TryGetValue(hash, out int n))
                {
                    var suite = "→ C'est l'objet inconnu reçu plus tôt (" + n + " fois) : " + nom
                        + " [" + hash + "], mod " + mod + ". Ce jeu l'a déclaré trop tard.";
                    Write(suite);
                    Plugin.Log.LogWarning(suite);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Diagnostic réseau (ajout) : " + e.Message);
            }
        }

        // GetNetworkObjectToSpawn retourne null si l'objet venu du réseau
        // est introuvable.
        static void ToSpawnPostfix(uint globalObjectIdHash, bool isScenePlaced, NetworkObject __result)
        {
            // Only failed lookups are counted.
            if (__result != null)
                return;
            try
            {
                // TryGetValue leaves n at 0 for a new hash, so the first failure stores 1.
                Missing.TryGetValue(globalObjectIdHash, out int n);
                Missing[globalObjectIdHash] = ++n;
                // Logs on the 1st, 10th and 100th failure for each hash. For example, 37 failures
                // give two lines, at counts 1 and 10.
                if (n == 1 || n == 10 || n == 100)
                {
                    string ligne = "Objet réseau INCONNU reçu : [" + globalObjectIdHash + "] ("
                        + (isScenePlaced ? "objet de scène" : "modèle") + ", " + Where() + ", "
                        + n + " fois). Ce jeu ne sait pas le créer : si un joueur reste dans le brouillard, c'est la piste.";
                    Write(ligne);
                    Plugin.Log.LogWarning(ligne);
                }
            }
            catch (Exception) { }
        }

        // ---------------------------------------------------------------
        //  Côté hôte : heure d'apparition des objets portant un
        //  NetworkAnimator. Au despawn, une vie de moins de 2 s est notée
        //  (au plus 20 lignes).
        // ---------------------------------------------------------------
        static readonly Dictionary<ulong, float> AnimatedSpawnTime = new Dictionary<ulong, float>();

        static string Short(string s)
        {
            // Line breaks become " | " so a stack trace stays on one log line. Null becomes empty.
            s = (s ?? "").Replace("\r", "").Replace("\n", " | ");
            // Texts longer than 1500 characters are cut there and end with "…".
            return s.Length <= 1500 ? s : s.Substring(0, 1500) + "…";
        }

        static void SpawnPostfix(NetworkObject __instance)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                // Server only, and only spawns that actually completed.
                if (nm == null || !nm.IsServer || __instance == null || !__instance.IsSpawned)
                    return;
                if (animatorType == null)
                    animatorType = TypeIndex.Find("Unity.Netcode.Components.NetworkAnimator") ?? typeof(void);
                // Inactive children are searched too, so an animator on a disabled child still
                // counts.
                if (animatorType == typeof(void) || __instance.GetComponentInChildren(animatorType, true) == null)
                    return;
                // Keyed by network object id and stamped with realtimeSinceStartup, which ignores
                // Time.timeScale.
                AnimatedSpawnTime[__instance.NetworkObjectId] = Time.realtimeSinceStartup;
            }
            catch (Exception) { }
        }

        static void DespawnPrefix(NetworkObject networkObject)
        {
            try
            {
                // Only objects stored by SpawnPostfix are judged; others return at once.
                if (networkObject == null || !AnimatedSpawnTime.TryGetValue(networkObject.NetworkObjectId, out float born))
                    return;
                // Removed before judging, so each id is judged once and a reused id starts fresh.
                AnimatedSpawnTime.Remove(networkObject.NetworkObjectId);
                float vie = Time.realtimeSinceStartup - born;
                // The counter rises only for lives under 2 s because of the short-circuit. A 0.5 s
                // life raises it and a 3 s life does not. The 21st short life is dropped.
                if (vie >= 2f || ++_quickAnimated > 20)   // au plus 20 lignes par partie
                    return;
                // The stack trace shows which code path triggered the despawn.
                string ligne = "Objet animé posé puis retiré en " + vie.ToString("0.00") + " s : "
                    + networkObject.name + " (n° " + networkObject.NetworkObjectId + "), mod : "
                    + ModOf(networkObject.gameObject) + " (" + Where() + "). Pile : " + Short(Environment.StackTrace);
                Write(ligne);
                Plugin.Log.LogInfo(ligne);
            }
            catch (Exception) { }
        }

        static void SpawnPrefix(NetworkObject __instance)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                // Only the server decides what each client receives.
                if (nm == null || !nm.IsServer || __instance == null)
                    return;

                // Objets posés dans la scène : toujours visibles.
                if (__instance.IsSceneObject == true)
                    return;

                uint hash = __instance.PrefabIdHash;
                // A prefab counts as declared when the override links hold its hash or a prefab
                // handler is registered for it.
                bool connu = nm.NetworkConfig.Prefabs.NetworkPrefabOverrideLinks
                                .ContainsKey(hash) || HasHandler(nm, hash);
                // HashSet.Add is true only the first time, so each prefab hash gets one appearance
                // line per process.
                if (SeenSpawn.Add(hash))
                    Write("Apparition : " + __instance.name + " [" + hash + "], mod : "
                        + ModOf(__instance.gameObject) + (connu ? "" : ", modèle NON déclaré")
                        + " (" + Where() + ").");

                // An object that already carries a visibility delegate keeps it and is not
                // overridden.
                if (!HideRiskyObjects || __instance.CheckObjectVisibility != null)
                    return;

                if (!connu)
                {
                    // Les joueurs ne peuvent pas le créer : plus d'envoi.
                    __instance.CheckObjectVisibility = id => id == 0;
                    if (HiddenLogged.Add(hash))
                    {
                        var l = "Objet au modèle non déclaré : " + __instance.name + " [" + hash
                            + "], mod " + ModOf(__instance.gameObject)
                            + ". Les joueurs ne peuvent pas le créer : il n'est plus envoyé (évite les erreurs et le brouillard).";
                        Write(l);
                        Plugin.Log.LogWarning(l);
                    }
                }
                else if (Late.TryGetValue(hash, out LateInfo info))
                {
                    // Déclaré pendant la partie : envoyé seulement aux joueurs
                    // déjà connectés au moment de la déclaration.
                    var allowed = info.Clients;
                    __instance.CheckObjectVisibility = id => id == 0 || allowed.Contains(id);
                    // HiddenLogged is shared by both branches, so each hash gets one such message,
                    // whichever branch comes first.
                    if (HiddenLogged.Add(hash))
                    {
                        var l = "Objet au modèle ajouté pendant la partie : " + info.Name + " [" + hash
                            + "], mod " + info.Mod + ". Il n'est pas envoyé aux joueurs arrivés après cet ajout (sinon ils restent dans le brouillard).";
                        Write(l);
                        Plugin.Log.LogWarning(l);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Diagnostic réseau (apparition) : " + e.Message);
            }
        }

        /// <summary>
        /// Invokes the handler check by reflection; any failure counts as no handler, and the
        /// object is then treated as undeclared.
        /// </summary>
        static bool HasHandler(NetworkManager nm, uint hash)
        {
            if (containsHandler == null || nm.PrefabHandler == null)
                return false;
            try { return (bool)containsHandler.Invoke(nm.PrefabHandler, new object[] { hash }); }
            catch (Exception) { return false; }
        }

        // ---------------------------------------------------------------
        //  Mod d'origine d'un objet : premier assemblage de ses composants
        //  qui n'est ni le jeu, ni Unity, ni une bibliothèque connue.
        // ---------------------------------------------------------------
        internal static string ModOf(GameObject go)
        {
            // A null object gives "?".
            if (go == null)
                return "?";
            try
            {
                // Walks the MonoBehaviours on the object and its children, inactive ones included.
                // It returns the first assembly not matched by SkipAssemblies, so a component from
                // Assembly-CSharp is passed over.
                foreach (var beh in go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (beh == null)
                        continue;
                    var asm = beh.GetType().Assembly.GetName().Name;
                    if (!IsSkipped(asm))
                        return asm;
                }
            }
            catch (Exception) { }
            // "?" when every component belongs to a skipped assembly or the walk throws.
            return "?";
        }

        static string CallerMod()
        {
            try
            {
                var trace = new StackTrace(2, false);   // 2 : on saute CallerMod et AddPostfix
                // GetFrames can return null, which is handled as an empty trace.
                foreach (var f in trace.GetFrames() ?? new StackFrame[0])
                {
                    var m = f.GetMethod();
                    // Frames with no declaring type are passed over.
                    var type = m?.DeclaringType;
                    if (type == null)
                        continue;
                    var asm = type.Assembly.GetName().Name;
                    if (!IsSkipped(asm))
                        return asm + " (" + type.Name + "." + m.Name + ")";
                }
            }
            catch (Exception) { }
            // "inconnu" when no frame qualifies or the trace throws.
            return "inconnu";
        }

        static bool IsSkipped(string asm)
        {
            foreach (var prefixe in SkipAssemblies)
            {
                // Prefix match with ordinal comparison, so "Unity." also covers
                // "Unity.Netcode.Runtime" and "System" covers "System.Core".
                if (asm.StartsWith(prefixe, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// "PeldaRex" keeps this plugin from being reported as the origin of objects it
        /// touches.
        /// </summary>
        static readonly string[] SkipAssemblies = {
            "Assembly-CSharp", "Unity.", "UnityEngine", "DunGen",
            "mscorlib", "System", "0Harmony", "HarmonyX", "MonoMod",
            "PeldaRex", "BepInEx", "Facepunch", "DissonanceVoip",
            "netstandard", "Mono."
        };

        // Où en est la partie : menu, en orbite ou sur une lune.
        static string Where()
        {
            try
            {
                var sor = StartOfRound.Instance;
                // No StartOfRound instance is read as being at the menu.
                if (sor == null)
                    return "menu";
                string lune = sor.currentLevel != null ? sor.currentLevel.PlanetName : "?";
                // Gives "en orbite, " or "sur la lune, " followed by the level's planet name, or
                // "?" when there is no current level.
                return (sor.inShipPhase ? "en orbite, " : "sur la lune, ") + lune;
            }
            catch (Exception) { return "?"; }
        }

        internal static void Write(string line)
        {
            // Lines written before EnsureLog has run are dropped.
            if (logPath == null)
                return;
            try
            {
                // Appends are serialised under one lock so lines from different threads do not
                // interleave; each line carries a time stamp and a single "\n".
                lock (FileLock)
                    File.AppendAllText(logPath,
                        "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + line + "\n",
                        System.Text.Encoding.UTF8);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// When false, SpawnPrefix still logs appearances but sets no visibility rule.
        /// </summary>
        internal static bool HideRiskyObjects = true;

        // Déjà signalés, pour ne pas noyer le journal.
        // Modèles déclarés pendant la partie, avec les joueurs alors connectés.
        static readonly object FileLock = new object();
        /// <summary>
        /// Keyed by prefab hash; AddPostfix writes it on the server and SpawnPrefix reads it.
        /// </summary>
        static readonly Dictionary<uint, LateInfo> Late = new Dictionary<uint, LateInfo>();
        /// <summary>
        /// Hashes whose first appearance has already been written.
        /// </summary>
        static readonly HashSet<uint> SeenSpawn = new HashSet<uint>();
        /// <summary>
        /// Hashes whose visibility restriction has already been reported.
        /// </summary>
        static readonly HashSet<uint> HiddenLogged = new HashSet<uint>();
        /// <summary>
        /// Number of failed lookups per hash, read by AddPostfix to link a late registration to
        /// earlier failures.
        /// </summary>
        static readonly Dictionary<uint, int> Missing = new Dictionary<uint, int>();
        /// <summary>
        /// Clients holds the ids from ConnectedClientsIds at the moment the prefab was added.
        /// </summary>
        sealed class LateInfo
        {
            public string Name;
            public string Mod;
            public HashSet<ulong> Clients;
        }
    }
}
