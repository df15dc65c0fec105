/*
 * Keeps moons flagged forceLock by Wesley's Moons locked and hidden until they are unlocked, and
 * keeps the unlocked set the same on host and clients. Apply resolves the other mods' types by
 * name, caches reflection handles and patches several methods. The patched methods are
 * AdjustExtendedLevel, LoadCassette, LockExtendedLevel, StartOfRound.Start and SaveGameValues.
 * Cassettes and the JLL lock change the shared Debloquees set through Changer. Changer then reruns
 * AdjustExtendedLevel, whose postfix ApresReglage writes the lock state. The host loads and saves
 * the set with ES3 and sends it as newline-separated names over two named messages. Clients ask
 * for the set at round start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// Campagne de Wesley : avec le verrou des lunes de Wesley's Moons activé, les lunes qu'il marque
    /// à verrouiller restent verrouillées et cachées tant qu'on n'a pas trouvé leur cassette. Le
    /// réglage de LethalConstellations (<c>LevelStuff.AdjustExtendedLevel</c>) est suivi d'un
    /// postfix qui pose le verrou, ou l'enlève pour une lune débloquée de la constellation courante.
    /// Une cassette jouée (<c>LevelCassetteLoader.LoadCassette</c>) ou le verrou de JLL
    /// (<c>LLLHelper.LockExtendedLevel</c>) débloque ou reverrouille une lune. L'hôte garde la liste
    /// dans la sauvegarde (ES3) et la diffuse aux autres joueurs par messages nommés.
    /// </summary>
    internal static class WesleyCampagneFix
    {
        /// <summary>
        /// ES3 key under which the unlocked names are stored in the current save file.
        /// </summary>
        private const string SaveKey = "PeldaRex_WesleyDebloquees";
        /// <summary>
        /// Channel for a client's request to the host; the request body is empty and ignored.
        /// </summary>
        private const string ToHost = "PeldaRex.Wesley.ToHost";
        /// <summary>
        /// Channel for the host's unlocked list, sent as a length prefix followed by UTF-8 bytes.
        /// </summary>
        private const string ToAll = "PeldaRex.Wesley.ToAll";

        private static MethodInfo _adjust;
        private static FieldInfo _currentCM, _constelMoons;
        private static PropertyInfo _levels, _numberless, _locked, _hidden, _lockedText;
        private static FieldInfo _lockedTextF;
        private static bool _enReglage;
        private static FieldInfo _allLevels;
        /// <summary>
        /// Names of moons that can be locked, filled once by Pret. Names outside it are ignored
        /// everywhere, including saved and received lists.
        /// </summary>
        private static readonly HashSet<string> Verrouillables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a scene name to a moon name, so the JLL lock, which passes scenes, can reach
        /// Changer.
        /// </summary>
        private static readonly Dictionary<string, string> SceneVersNom = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Unlocked moon names, compared case-insensitively. The host holds the authoritative set;
        /// a client's copy is replaced by each list it receives.
        /// </summary>
        private static readonly HashSet<string> Debloquees = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal static bool Apply(Harmony h)
        {
            var tWS = TypeIndex.Find("WesleyMoonScripts.WesleyScripts");
            var tWPI = TypeIndex.Find("WesleyMoonScripts.ScriptableObjects.WesleyProgressionIntegration");
            var tLS = TypeIndex.Find("LethalConstellations.PluginCore.LevelStuff");
            var tCol = TypeIndex.Find("LethalConstellations.PluginCore.Collections");
            var tCM = TypeIndex.Find("LethalConstellations.PluginCore.ClassMapper");
            var tPC = TypeIndex.Find("LethalLevelLoader.PatchedContent");
            var tEL = TypeIndex.Find("LethalLevelLoader.ExtendedLevel");
            if (tWS == null || tWPI == null || tLS == null || tCol == null || tCM == null || tPC == null || tEL == null) return false;
            var m = AccessTools.Method(tWS, "ProtectionEnabled");
            // ProtectionEnabled is invoked as a static method with no arguments. When it is off,
            // nothing is patched.
            if (m == null || !(bool)m.Invoke(null, null))
            {
                Plugin.Log.LogInfo("Campagne de Wesley : verrou des lunes coupé dans Wesley's Moons, rien à faire.");
                return false;
            }
            _adjust = AccessTools.Method(tLS, "AdjustExtendedLevel");
            _currentCM = AccessTools.Field(tCol, "CurrentConstellationCM");
            _constelMoons = AccessTools.Field(tCM, "constelMoons");
            _levels = AccessTools.Property(tPC, "ExtendedLevels");
            _numberless = AccessTools.Property(tEL, "NumberlessPlanetName");
            _locked = AccessTools.Property(tEL, "IsRouteLocked");
            _hidden = AccessTools.Property(tEL, "IsRouteHidden");
            _lockedText = AccessTools.Property(tEL, "LockedRouteNodeText");
            // The field is looked up only when no property exists; Texte writes whichever one is
            // present, and neither is required.
            _lockedTextF = _lockedText == null ? AccessTools.Field(tEL, "LockedRouteNodeText") : null;
            if (_adjust == null || _currentCM == null || _constelMoons == null || _levels == null || _numberless == null || _locked == null || _hidden == null)
                return false;
            _allLevels = AccessTools.Field(tWPI, "AllLevels");
            if (_allLevels == null) return false;
            // Harmony binds ApresReglage's levelName and thisConstellation to
            // AdjustExtendedLevel's parameters by name, so those names must match.
            h.Patch(_adjust, postfix: new HarmonyMethod(typeof(WesleyCampagneFix), nameof(ApresReglage)));
            var tCL = TypeIndex.Find("WesleyMoonScripts.Components.LevelCassetteLoader");
            var mLC = tCL == null ? null : AccessTools.Method(tCL, "LoadCassette");
            if (mLC != null) h.Patch(mLC, postfix: new HarmonyMethod(typeof(WesleyCampagneFix), nameof(ApresCassette)));
            var tLL = TypeIndex.Find("JLL.API.Compatability.LLLHelper");
            var mLL = tLL == null ? null : AccessTools.Method(tLL, "LockExtendedLevel");
            if (mLL != null) h.Patch(mLL, postfix: new HarmonyMethod(typeof(WesleyCampagneFix), nameof(ApresVerrouJll)));
            // Runs before StartOfRound.Start, which loads or requests the list at every round
            // start.
            h.Patch(AccessTools.Method(typeof(StartOfRound), "Start"), prefix: new HarmonyMethod(typeof(WesleyCampagneFix), nameof(AvantPartie)));
            h.Patch(AccessTools.Method(typeof(GameNetworkManager), "SaveGameValues"),
                postfix: new HarmonyMethod(typeof(WesleyCampagneFix), nameof(ApresSauvegarde)));
            // Pret may still return false here if LethalLevelLoader has not loaded the levels yet;
            // later calls retry.
            Plugin.Log.LogInfo("Campagne de Wesley : actif (cassettes " + (mLC != null) + ", verrou JLL " + (mLL != null) + ") ; "
                + (Pret() ? Verrouillables.Count + " lunes verrouillables suivies." : "liste des lunes de Wesley lue quand LethalLevelLoader l'aura chargée."));
            return true;
        }

        /// <summary>Dresse la liste des lunes que Wesley's Moons verrouille (fiches à <c>forceLock</c>),
        /// avec leur scène ; rappelé tant que la liste est vide, car elle peut être chargée plus tard.</summary>
        private static bool Pret()
        {
            // Once filled, the list is never rebuilt for the rest of the process.
            if (Verrouillables.Count > 0) return true;
            IList infos;
            if (_allLevels == null || (infos = _allLevels.GetValue(null) as IList) == null || infos.Count == 0) return false;
            foreach (var fiche in infos)
            {
                if (fiche == null) continue;
                // Only entries with forceLock set are tracked. Traverse reads the fields by name.
                if (!Traverse.Create(fiche).Field("forceLock").GetValue<bool>()) continue;
                var nom = Traverse.Create(fiche).Property("NumberlessName").GetValue<string>();
                var scene = Traverse.Create(fiche).Field("sceneName").GetValue<string>();
                if (string.IsNullOrEmpty(nom)) continue;
                Verrouillables.Add(nom);
                // If two entries share a scene, the later one wins.
                if (!string.IsNullOrEmpty(scene)) SceneVersNom[scene] = nom;
            }
            if (Verrouillables.Count > 0)
                Plugin.Log.LogInfo("Campagne de Wesley : " + Verrouillables.Count + " lunes verrouillables suivies.");
            return Verrouillables.Count > 0;
        }

        private static void ApresReglage(string levelName, bool thisConstellation)
        {
            // Returns early for any moon that is not lockable, so other moons keep whatever
            // AdjustExtendedLevel set.
            if (_enReglage || string.IsNullOrEmpty(levelName) || !Pret() || !Verrouillables.Contains(levelName)) return;
            try
            {
                foreach (var lvl in (IEnumerable)_levels.GetValue(null, null))
                {
                    if (!string.Equals(_numberless.GetValue(lvl, null) as string, levelName, StringComparison.OrdinalIgnoreCase)) continue;
                    // A moon that is not unlocked is locked and hidden whatever the constellation.
                    // An unlocked moon is opened only when it belongs to the current
                    // constellation. Otherwise it is left as AdjustExtendedLevel set it.
                    if (!Debloquees.Contains(levelName))
                    {
                        _locked.SetValue(lvl, true, null);
                        _hidden.SetValue(lvl, true, null);
                        Texte(lvl, levelName + " has not been discovered yet.\n\nFind its tape and play it on the projector at Galetry to unlock the route.\r\n\r\n");
                    }
                    else if (thisConstellation)
                    {
                        _locked.SetValue(lvl, false, null);
                        _hidden.SetValue(lvl, false, null);
                        // An empty text is written on unlock.
                        Texte(lvl, "");
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Campagne de Wesley : réglage de « " + levelName + " » impossible (" + e.Message + ")."); }
        }

        /// <summary>
        /// A writable property is preferred over the field.
        /// </summary>
        private static void Texte(object lvl, string t)
        {
            if (_lockedText != null && _lockedText.CanWrite) _lockedText.SetValue(lvl, t, null);
            else if (_lockedTextF != null) _lockedTextF.SetValue(lvl, t);
        }

        private static void ApresCassette(object cassette)
        {
            try
            {
                if (cassette == null) return;
                // unlockLevel chooses whether the cassette unlocks or relocks the moon.
                bool ouvrir = Traverse.Create(cassette).Field("unlockLevel").GetValue<bool>();
                var args = new object[1];
                var get = AccessTools.Method(cassette.GetType(), "GetExtendedLevel");
                // GetExtendedLevel returns a bool and fills args[0] through its out parameter; it
                // is ignored when that is false or null.
                if (get == null || !(bool)get.Invoke(cassette, args) || args[0] == null) return;
                Changer(_numberless.GetValue(args[0], null) as string, ouvrir, "cassette");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Campagne de Wesley : cassette illisible (" + e.Message + ")."); }
        }

        private static void ApresVerrouJll(string sceneName, bool isLocked)
        {
            if (string.IsNullOrEmpty(sceneName) || !Pret() || !SceneVersNom.TryGetValue(sceneName, out var nom)) return;
            // JLL passes isLocked, so it is inverted into the unlock flag.
            Changer(nom, !isLocked, "verrou JLL");
        }

        private static void Changer(string nom, bool ouvrir, string par)
        {
            if (string.IsNullOrEmpty(nom) || !Pret() || !Verrouillables.Contains(nom)) return;
            // HashSet Add or Remove reports whether the set changed. Example: unlocking a moon
            // that is already unlocked gives false, so there is no save or broadcast, but
            // Reappliquer still runs.
            bool change = ouvrir ? Debloquees.Add(nom) : Debloquees.Remove(nom);
            Reappliquer(nom);
            var nm = NetworkManager.Singleton;
            // Only the server saves and broadcasts. A client's local change lasts until the host's
            // next list replaces it.
            if (!change || nm == null || !nm.IsServer) return;
            Sauver();
            Diffuser();
            Plugin.Log.LogInfo("Campagne de Wesley : « " + nom + " » " + (ouvrir ? "débloquée" : "reverrouillée") + " (" + par + ") ; "
                + Debloquees.Count + " lune(s) débloquée(s).");
        }

        private static void Reappliquer(string nom)
        {
            try
            {
                // A null current constellation skips the update.
                var cm = _currentCM.GetValue(null);
                if (cm == null) return;
                var lunes = _constelMoons.GetValue(cm) as List<string>;
                // dedans becomes AdjustExtendedLevel's constellation flag.
                bool dedans = lunes != null && lunes.Exists(x => string.Equals(x, nom, StringComparison.OrdinalIgnoreCase));
                // The method is patched in place, so this reflective call also runs ApresReglage,
                // which writes the lock state.
                _adjust.Invoke(null, new object[] { nom, cm, dedans });
            }
            catch (Exception e) { Plugin.Log.LogWarning("Campagne de Wesley : « " + nom + " » pas réglée de nouveau (" + e.Message + ")."); }
        }

        private static void ToutReappliquer()
        {
            if (!Pret()) return;
            foreach (var nom in Verrouillables) Reappliquer(nom);
        }

        private static void AvantPartie()
        {
            Pret();
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null) return;
            var cmm = nm.CustomMessagingManager;
            // Cleared at every round start so a previous session's names do not carry over.
            Debloquees.Clear();
            if (nm.IsServer)
            {
                // Unregistering first leaves a single handler when Start runs again; any error
                // from the unregister is ignored.
                try { cmm.UnregisterNamedMessageHandler(ToHost); } catch { }
                cmm.RegisterNamedMessageHandler(ToHost, SurDemande);
                string fichier = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
                try
                {
                    // Only names that are still lockable are kept from the save.
                    if (!string.IsNullOrEmpty(fichier) && ES3.KeyExists(SaveKey, fichier))
                        foreach (var nom in ES3.Load<string[]>(SaveKey, fichier))
                            if (!string.IsNullOrEmpty(nom) && Verrouillables.Contains(nom)) Debloquees.Add(nom);
                }
                catch (Exception e) { Plugin.Log.LogError("Campagne de Wesley : liste illisible dans la sauvegarde.\n" + e); }
                Plugin.Log.LogInfo("Campagne de Wesley : " + Debloquees.Count + " lune(s) débloquée(s) dans cette partie"
                    + (Debloquees.Count > 0 ? " (" + string.Join(", ", new List<string>(Debloquees).ToArray()) + ")" : "") + ".");
                // Pushes the loaded state onto every lockable moon.
                ToutReappliquer();
                return;
            }
            // Clients listen for the list, then ask the host, whose client id is 0 in Netcode.
            try { cmm.UnregisterNamedMessageHandler(ToAll); } catch { }
            cmm.RegisterNamedMessageHandler(ToAll, SurListe);
            Envoyer(cmm, ToHost, 0ul, "");
        }

        private static void ApresSauvegarde(GameNetworkManager __instance)
        {
            // Only the host writes, once after each game save.
            if (__instance != null && __instance.isHostingGame) Sauver();
        }

        private static void Sauver()
        {
            string fichier = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
            if (string.IsNullOrEmpty(fichier)) return;
            // Stored as an array; the set's order is not defined.
            try { ES3.Save<string[]>(SaveKey, new List<string>(Debloquees).ToArray(), fichier); }
            catch (Exception e) { Plugin.Log.LogError("Campagne de Wesley : liste non enregistrée.\n" + e); }
        }

        private static void Diffuser()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;
            string liste = string.Join("\n", new List<string>(Debloquees).ToArray());
            // Skips id 0, the host itself, whose state is already current.
            foreach (var id in nm.ConnectedClientsIds)
                if (id != 0ul) Envoyer(nm.CustomMessagingManager, ToAll, id, liste);
        }

        private static void SurDemande(ulong sender, FastBufferReader reader)
        {
            try
            {
                // Replies only to the sender with the full current list.
                Envoyer(NetworkManager.Singleton.CustomMessagingManager, ToAll, sender, string.Join("\n", new List<string>(Debloquees).ToArray()));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Campagne de Wesley : demande d'un joueur illisible (" + e.Message + ")."); }
        }

        private static void SurListe(ulong sender, FastBufferReader reader)
        {
            // Filling the lockable list first matters. If it is still empty, every received name
            // is dropped.
            Pret();
            try
            {
                string liste = Lire(reader);
                // The received list replaces the local set entirely; an empty string clears it.
                Debloquees.Clear();
                foreach (var nom in liste.Split('\n'))
                    if (!string.IsNullOrEmpty(nom) && Verrouillables.Contains(nom)) Debloquees.Add(nom);
                ToutReappliquer();
                Plugin.Log.LogInfo("Campagne de Wesley : liste de l'hôte reçue (" + Debloquees.Count + " lune(s) débloquée(s)).");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Campagne de Wesley : liste de l'hôte illisible (" + e.Message + ")."); }
        }

        private static string Lire(FastBufferReader reader)
        {
            reader.ReadValueSafe(out int n);
            // Accepts 1 to 16384 bytes that are actually present. Anything else, including an
            // empty list with n = 0, yields an empty string.
            if (n <= 0 || n > 16384 || !reader.TryBeginRead(n)) return "";
            var octets = new byte[n];
            for (int i = 0; i < n; i++) reader.ReadByte(out octets[i]);
            return Encoding.UTF8.GetString(octets);
        }

        private static void Envoyer(CustomMessagingManager cmm, string canal, ulong cible, string texte)
        {
            if (cmm == null) return;
            var octets = Encoding.UTF8.GetBytes(texte ?? "");
            // The 16 spare bytes hold the int length prefix written next. The Temp buffer is freed
            // in finally.
            var w = new FastBufferWriter(octets.Length + 16, Allocator.Temp);
            try
            {
                w.WriteValueSafe(octets.Length);
                // If the bytes cannot be reserved, nothing is sent.
                if (!w.TryBeginWrite(octets.Length)) return;
                for (int i = 0; i < octets.Length; i++) w.WriteByte(octets[i]);
                // ReliableSequenced delivers messages on this channel in order.
                cmm.SendNamedMessage(canal, cible, w, NetworkDelivery.ReliableSequenced);
            }
            finally { w.Dispose(); }
        }
    }
}
