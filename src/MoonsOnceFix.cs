/*
 * Makes each moon free to route to once the crew has paid for it. It keeps a case-insensitive set
 * of paid moon names, forces every known price for those moons to 0, and remembers the original
 * prices so they can be put back. The host owns the set: it loads the set from the save at round
 * start, adds a moon when a purchase is detected or reported by a client, saves the set, and sends
 * the full list to clients, which replace their copy. Price rewriting is repeated after several
 * hooks that recompute prices. All remembered originals are restored on disconnect and at each
 * round start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;

namespace PeldaRex
{
    // « Lunes payées une seule fois ».
    //
    // Ce module fixe le prix de chaque lune payée à 0 $ au moment de l'achat et repose les prix d'origine
    // des autres à chaque recalcul. La liste des lunes payées est gardée dans la sauvegarde ET synchronisée
    // chez tout le monde dès qu'elle change.
    internal static class MoonsOnceFix
    {
        /// <summary>
        /// Key under which the host stores the paid names as a string array in the current save
        /// file.
        /// </summary>
        private const string SaveKey = "PeldaRex_LunesPayees";
        /// <summary>
        /// Named-message channels: clients send purchase reports and list requests to the host on
        /// the first, and the host sends the newline-joined list to clients on the second.
        /// </summary>
        private const string ToHost = "PeldaRex.Lunes.Hote";
        private const string ToAll = "PeldaRex.Lunes.Liste";
        /// <summary>
        /// First byte of a host-bound message: 1 asks for the list, 2 reports a paid moon.
        /// Host-to-client messages carry 0, and OnList ignores that byte.
        /// </summary>
        private const byte KRequest = 1;
        private const byte KPaid = 2;

        /// <summary>
        /// Compared without case, so names from the save, a client or the level list match whatever
        /// their capitalisation.
        /// </summary>
        private static readonly HashSet<string> Paid = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Original prices keyed by level object, terminal node and price-table key. An entry
        /// exists only while that price is held at 0 and is removed once the price is put back.
        /// </summary>
        private static readonly Dictionary<object, int> Original = new Dictionary<object, int>();
        private static readonly Dictionary<TerminalNode, int> NodeOriginal = new Dictionary<TerminalNode, int>();
        private static readonly Dictionary<object, int> LcOriginal = new Dictionary<object, int>();
        // Remise à zéro quand l'équipe est virée.
        internal static bool ResetWhenFired = true;

        private static MemberInfo _levels;
        private static PropertyInfo _price, _selectable, _numberless;
        /// <summary>
        /// Sampled by BuyPrefix and compared in BuyPostfix; a drop in credits is the only sign that
        /// a purchase went through.
        /// </summary>
        private static int _creditsBefore;

        /// <summary>
        /// Returns false and patches nothing unless it finds all of these: the level list (as
        /// property or field), a writable RoutePrice, SelectableLevel, NumberlessPlanetName and the
        /// four game methods. The terminal and recompute hooks further down are optional and are
        /// skipped when absent.
        /// </summary>
        internal static bool Apply(Harmony h)
        {
            Type pc = TypeIndex.Find("LethalLevelLoader.PatchedContent");
            Type extended = TypeIndex.Find("LethalLevelLoader.ExtendedLevel");
            if (pc == null || extended == null) return false;

            _levels = (MemberInfo)AccessTools.Property(pc, "ExtendedLevels")
                ?? AccessTools.Field(pc, "ExtendedLevels");
            _price = AccessTools.Property(extended, "RoutePrice");
            _selectable = AccessTools.Property(extended, "SelectableLevel");
            _numberless = AccessTools.Property(extended, "NumberlessPlanetName");

            MethodInfo buy = AccessTools.Method(typeof(Terminal), "LoadNewNodeIfAffordable");
            MethodInfo start = AccessTools.Method(typeof(StartOfRound), "Start");
            MethodInfo reset = AccessTools.Method(typeof(GameNetworkManager), "ResetSavedGameValues");
            MethodInfo disc = AccessTools.Method(typeof(GameNetworkManager), "Disconnect");
            if (_levels == null || _price == null || !_price.CanWrite
                || _selectable == null || _numberless == null
                || buy == null || start == null || reset == null || disc == null) return false;

            h.Patch(buy,
                prefix: new HarmonyMethod(typeof(MoonsOnceFix), nameof(BuyPrefix)),
                postfix: new HarmonyMethod(typeof(MoonsOnceFix), nameof(BuyPostfix)));
            h.Patch(start, postfix: new HarmonyMethod(typeof(MoonsOnceFix), nameof(RoundStartPostfix)));
            if (ResetWhenFired) h.Patch(reset, postfix: new HarmonyMethod(typeof(MoonsOnceFix), nameof(FiredPostfix)));
            h.Patch(disc, postfix: new HarmonyMethod(typeof(MoonsOnceFix), nameof(DisconnectPostfix)));
            // À chaque ouverture du terminal, les prix des lunes payées sont remis à 0.
            MethodInfo begin = AccessTools.Method(typeof(Terminal), "BeginUsingTerminal");
            if (begin != null)
                h.Patch(begin, postfix: new HarmonyMethod(typeof(MoonsOnceFix), nameof(TerminalPostfix)));

            // LethalConstellations recalcule les prix des lunes : on remet 0 juste après ses recalculs,
            // après son menu et après chaque changement de lune.
            Type lcMain = TypeIndex.Find("LethalConstellations.PluginCore.MoonStuff");
            MethodInfo pricesUpdated = lcMain != null ? AccessTools.Method(lcMain, "ModifyMoonPrices") : null;
            if (pricesUpdated != null)
            {
                h.Patch(pricesUpdated, postfix: new HarmonyMethod(typeof(MoonsOnceFix), nameof(AfterConstellationPrices)));
                Plugin.Log.LogInfo("Lunes payées une seule fois : prix remis à 0 après chaque recalcul de LethalConstellations.");
            }
            Type lcMenu = TypeIndex.Find("LethalConstellations.PluginCore.MenuStuff");
            // Null entries in this array are skipped, so a missing MenuStuff type does not stop
            // the level-change hooks from being patched.
            foreach (MethodInfo after in new[] {
                lcMenu != null ? AccessTools.Method(lcMenu, "Init") : null,
                AccessTools.Method(typeof(StartOfRound), "ChangeLevelClientRpc"),
                AccessTools.Method(typeof(StartOfRound), "SetShipReadyToLand"),
            })
            {
                if (after != null)
                    h.Patch(after, postfix: new HarmonyMethod(typeof(MoonsOnceFix), nameof(AfterConstellationPrices)));
            }
            return true;
        }

        // DawnLib met à jour le prix de ses pages de route et de confirmation (`UpdateMoonPrice`).
        // On y remet 0 $ juste après pour les lunes payées, comme ci-dessus.
        internal static bool ApplyDawn(Harmony h)
        {
            // Independent of Apply: it only installs the postfix and caches the three DawnMoonInfo
            // properties that AfterDawnPrice reads.
            Type handler = TypeIndex.Find("Dawn.MoonRegistrationHandler");
            Type info = TypeIndex.Find("Dawn.DawnMoonInfo");
            if (handler == null || info == null) return false;
            MethodInfo update = AccessTools.Method(handler, "UpdateMoonPrice");
            _dawnLevel = AccessTools.Property(info, "Level");
            _dawnRoute = AccessTools.Property(info, "RouteNode");
            _dawnReceipt = AccessTools.Property(info, "ReceiptNode");
            if (update == null || _dawnLevel == null || _dawnRoute == null || _dawnReceipt == null) return false;
            h.Patch(update, postfix: new HarmonyMethod(typeof(MoonsOnceFix), nameof(AfterDawnPrice)));
            return true;
        }

        private static int _dawnLogs;
        private static PropertyInfo _dawnLevel, _dawnRoute, _dawnReceipt;

        private static void AfterDawnPrice(object moonInfo)
        {
            // Nothing to do until some moon is paid.
            if (Paid.Count == 0 || moonInfo == null) return;
            try
            {
                var sel = _dawnLevel.GetValue(moonInfo, null) as SelectableLevel;
                if (sel == null) return;
                string name = sel.PlanetName ?? "";
                // Leading digits, spaces and other non-letters are stripped, so a planet name such
                // as "7 Name" is looked up as "Name" in the paid set.
                int start = 0;
                while (start < name.Length && !char.IsLetter(name[start])) start++;
                name = name.Substring(start).Trim();
                if (!Paid.Contains(name)) return;
                // Both the route node and the receipt node are zeroed. before ends up holding the
                // cost of the last node zeroed and only feeds the log, which stops after six
                // lines.
                int n = 0, before = 0;
                foreach (PropertyInfo p in new[] { _dawnRoute, _dawnReceipt })
                {
                    var node = p.GetValue(moonInfo, null) as TerminalNode;
                    if (node != null && node.itemCost > 0)
                    {
                        before = node.itemCost;
                        node.itemCost = 0;
                        n++;
                    }
                }
                if (n > 0 && _dawnLogs++ < 6)
                    Plugin.Log.LogInfo("Lunes payées une seule fois : DawnLib remettait " + name + " à "
                        + before + " $ avant une page du terminal ; route et confirmation remises à 0 $.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Lunes payées une seule fois : prix de DawnLib non remis à 0 (" + ex.Message + ").");
            }
        }

        // ----- après les recalculs de LethalConstellations -------------------------------------------------

        private static void AfterConstellationPrices()
        {
            try { if (Paid.Count > 0) ApplyPrices(); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Lunes payées une seule fois : prix non remis à 0 après LethalConstellations (" + ex.Message + ").");
            }
        }

        /// <summary>
        /// Reads the level list from whichever static property or field Apply found; a value that
        /// is not enumerable yields an empty sequence.
        /// </summary>
        private static IEnumerable Levels()
        {
            var prop = _levels as PropertyInfo;
            var value = prop != null ? prop.GetValue(null, null) : ((FieldInfo)_levels).GetValue(null);
            return value as IEnumerable ?? new object[0];
        }

        /// <summary>
        /// Maps the level id stored on a route node to the name used in the paid set, or to null
        /// when no level has that id.
        /// </summary>
        private static string NameOfLevelId(int id)
        {
            foreach (object extended in Levels())
            {
                var level = _selectable.GetValue(extended, null) as SelectableLevel;
                if (level != null && level.levelID == id) return _numberless.GetValue(extended, null) as string;
            }
            return null;
        }

        // Remet le prix de chaque lune payée à 0 $ et l'original aux autres.
        private static void ApplyPrices()
        {
            int payees = 0, changed = 0;
            // Level ids of paid moons, passed on so that the other price stores can be matched by
            // id rather than by name.
            var idsPayees = new HashSet<int>();
            foreach (object extended in Levels())
            {
                string moon = _numberless.GetValue(extended, null) as string;
                if (string.IsNullOrEmpty(moon)) continue;
                if (Paid.Contains(moon))
                {
                    var level = _selectable.GetValue(extended, null) as SelectableLevel;
                    if (level != null) idsPayees.Add(level.levelID);
                    int current = (int)_price.GetValue(extended, null);
                    // Remembers and zeroes only a price above 0. A pass over a moon already at 0
                    // keeps its remembered price, but if a recompute set it back to, say, 700,
                    // then 700 is stored again before zeroing.
                    if (current > 0) { Original[extended] = current; _price.SetValue(extended, 0, null); changed++; }
                    payees++;
                }
                else
                {
                    int was;
                    // An unpaid moon with a remembered price gets it back, and the entry is
                    // dropped so it is not restored twice.
                    if (Original.TryGetValue(extended, out was)) { _price.SetValue(extended, was, null); Original.Remove(extended); changed++; }
                }
            }
            changed += SweepOtherPrices(idsPayees);
            // Logs only when a price moved while at least one moon is paid, so restoring prices
            // after the set is cleared stays silent.
            if (changed > 0 && payees > 0)
                Plugin.Log.LogInfo("Lunes payées une seule fois : " + payees + " lune(s) à 0 $ (" + String.Join(", ", new List<string>(Paid).ToArray()) + ").");
        }

        /// <summary>
        /// Filled lazily by SweepOtherPrices and also read by RestoreAll.
        /// </summary>
        private static FieldInfo _lcPrices;
        private static int _sweepLogs;

        // Remet à 0 $ les autres points d'achat : le tableau de prix de LethalConstellations et les pages de
        // route du terminal, qui ciblent une lune par son index (`buyRerouteToMoon`) ; on remet aussi
        // l'original de celles qu'on n'est plus en train de payer.
        private static int SweepOtherPrices(HashSet<int> paidIds)
        {
            int changed = 0, resets = 0, reroutes = 0;
            try
            {
                // Looked up on each call until found, then kept.
                if (_lcPrices == null)
                {
                    Type col = TypeIndex.Find("LethalConstellations.PluginCore.Collections");
                    _lcPrices = col != null ? AccessTools.Field(col, "MoonPrices") : null;
                }
                var table = _lcPrices != null ? _lcPrices.GetValue(null) as IDictionary : null;
                if (table != null)
                {
                    // The keys are copied first because values are written back during the loop.
                    foreach (object key in new ArrayList(table.Keys))
                    {
                        // Keys are read as level objects carrying SelectableLevel; a value that is
                        // not an int counts as 0 and is never zeroed.
                        var level = key != null ? _selectable.GetValue(key, null) as SelectableLevel : null;
                        bool payee = level != null && paidIds.Contains(level.levelID);
                        object raw = table[key];
                        int cost = raw is int ? (int)raw : 0;
                        if (payee && cost > 0)
                        {
                            LcOriginal[key] = cost;
                            table[key] = 0;
                            changed++; resets++;
                        }
                        else
                        {
                            int prev;
                            if (!payee && LcOriginal.TryGetValue(key, out prev))
                            {
                                table[key] = prev;
                                LcOriginal.Remove(key);
                                changed++;
                            }
                        }
                    }
                }
                // Walks the route keyword to each noun's result page, then to each option's
                // result. Only option results with a non-negative buyRerouteToMoon are taken as
                // route pages, and that page and its parent page are both zeroed or restored by
                // that level id.
                Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                if (terminal != null && terminal.terminalNodes != null && terminal.terminalNodes.allKeywords != null)
                {
                    foreach (TerminalKeyword kw in terminal.terminalNodes.allKeywords)
                    {
                        if (kw == null || kw.word != "route" || kw.compatibleNouns == null) continue;
                        foreach (CompatibleNoun noun in kw.compatibleNouns)
                        {
                            TerminalNode confirm = noun != null ? noun.result : null;
                            if (confirm == null || confirm.terminalOptions == null) continue;
                            foreach (CompatibleNoun opt in confirm.terminalOptions)
                            {
                                TerminalNode route = opt != null ? opt.result : null;
                                if (route == null || route.buyRerouteToMoon < 0) continue;
                                bool payee = paidIds.Contains(route.buyRerouteToMoon);
                                // A node reached twice is zeroed once, because on the second visit
                                // its cost is already 0 and its original stays recorded.
                                foreach (TerminalNode n in new[] { confirm, route })
                                {
                                    if (payee && n.itemCost > 0)
                                    {
                                        NodeOriginal[n] = n.itemCost;
                                        n.itemCost = 0;
                                        changed++; reroutes++;
                                    }
                                    else
                                    {
                                        int prev;
                                        if (!payee && NodeOriginal.TryGetValue(n, out prev))
                                        {
                                            n.itemCost = prev;
                                            NodeOriginal.Remove(n);
                                            changed++;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Lunes payées une seule fois : pages de route non vérifiées (" + ex.Message + ").");
            }
            // Counts zeroings only, not restores, and logs at most six times.
            if ((resets > 0 || reroutes > 0) && _sweepLogs++ < 6)
                Plugin.Log.LogInfo("Lunes payées une seule fois : encore payantes ailleurs, remises à 0 : "
                    + resets + " prix du tableau de LethalConstellations, " + reroutes + " page(s) de route du terminal.");
            return changed;
        }

        /// <summary>
        /// Puts back every remembered price in all three stores and empties them. Errors are
        /// swallowed so that one failure does not block the remaining restores, and table keys that
        /// have disappeared are skipped.
        /// </summary>
        private static void RestoreAll()
        {
            foreach (var pair in NodeOriginal) if (pair.Key != null) pair.Key.itemCost = pair.Value;
            NodeOriginal.Clear();
            try
            {
                var table = _lcPrices != null ? _lcPrices.GetValue(null) as IDictionary : null;
                if (table != null)
                    foreach (var pair in LcOriginal) if (table.Contains(pair.Key)) table[pair.Key] = pair.Value;
            }
            catch { }
            LcOriginal.Clear();
            foreach (var pair in Original) try { _price.SetValue(pair.Key, pair.Value, null); } catch { }
            Original.Clear();
        }

        private static void TerminalPostfix()
        {
            // Reapplies prices each time the terminal opens, so a price recomputed since the last
            // pass is zeroed again.
            try { if (Paid.Count > 0) ApplyPrices(); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Lunes payées une seule fois : prix non remis à 0 à l'ouverture du terminal (" + ex.Message + ").");
            }
        }

        // ----- achat ----------------------------------------------------------------------------------------

        private static void BuyPrefix(Terminal __instance) { _creditsBefore = __instance != null ? __instance.groupCredits : 0; }

        /// <summary>
        /// Only route nodes with a level id count, and only when credits actually dropped between
        /// prefix and postfix. The host records the name directly; a client reports it with kind 2,
        /// and the host checks the name before adding it.
        /// </summary>
        private static void BuyPostfix(Terminal __instance, TerminalNode node)
        {
            try
            {
                if (__instance == null || node == null || node.buyRerouteToMoon < 0) return;
                if (_creditsBefore - __instance.groupCredits <= 0) return; // aucun crédit dépensé : pas d'achat
                string name = NameOfLevelId(node.buyRerouteToMoon);
                NetworkManager nm = NetworkManager.Singleton;
                if (string.IsNullOrEmpty(name) || nm == null) return;
                if (nm.IsServer) HostAdd(name);
                else Send(nm.CustomMessagingManager, ToHost, NetworkManager.ServerClientId, KPaid, name);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Lunes payées une seule fois : achat non pris en compte (" + ex.Message + ").");
            }
        }

        // ----- synchronisation --------------------------------------------------------------------------------

        private static void RoundStartPostfix()
        {
            // Each round starts from a clean state: the set is emptied and all prices restored
            // before the host reloads the list or a client asks for it.
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null) return;
            CustomMessagingManager cmm = nm.CustomMessagingManager;
            Paid.Clear();
            RestoreAll();
            if (nm.IsServer)
            {
                // Unregistering first lets the handler be registered again on every Start without
                // clashing with one left from an earlier round; a failure there is ignored.
                try { cmm.UnregisterNamedMessageHandler(ToHost); } catch { }
                cmm.RegisterNamedMessageHandler(ToHost, OnHostMessage);
                string save = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
                try
                {
                    // An unreadable list is logged, and prices are still applied with whatever the
                    // set holds.
                    if (!string.IsNullOrEmpty(save) && ES3.KeyExists(SaveKey, save))
                        foreach (string name in ES3.Load<string[]>(SaveKey, save)) if (!string.IsNullOrEmpty(name)) Paid.Add(name);
                }
                catch (Exception ex) { Plugin.Log.LogError("Lunes payées une seule fois : liste illisible dans la sauvegarde.\n" + ex); }
                ApplyPrices();
                return;
            }
            try { cmm.UnregisterNamedMessageHandler(ToAll); } catch { }
            cmm.RegisterNamedMessageHandler(ToAll, OnList);
            // A client's set stays empty until the host answers this request through OnList.
            Send(cmm, ToHost, NetworkManager.ServerClientId, KRequest, "");
        }

        private static void HostAdd(string name)
        {
            // A name already present is a no-op, so repeated reports cause no save or broadcast.
            // Otherwise the order is save, rewrite local prices, then push the whole list.
            if (!Paid.Add(name)) return;
            Save();
            ApplyPrices();
            Broadcast();
            Plugin.Log.LogInfo("Lune « " + name + " » payée : les prochains trajets vers elle sont gratuits.");
        }

        private static void Save()
        {
            string save = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
            // Without a save file name nothing is written.
            if (string.IsNullOrEmpty(save)) return;
            try { ES3.Save(SaveKey, new List<string>(Paid).ToArray(), save); }
            catch (Exception ex) { Plugin.Log.LogError("Lunes payées une seule fois : liste non enregistrée.\n" + ex); }
        }

        private static void Broadcast()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;
            // The full list, not a change, goes to each client except the host itself; an empty
            // set sends an empty string.
            string value = String.Join("\n", new List<string>(Paid).ToArray());
            foreach (ulong id in nm.ConnectedClientsIds)
                if (id != NetworkManager.ServerClientId) Send(nm.CustomMessagingManager, ToAll, id, 0, value);
        }

        private static void OnHostMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                reader.ReadByteSafe(out byte kind);
                string text = ReadText(reader);
                // A paid report is accepted only for a name matching a known level, a request is
                // answered to its sender alone, and any other kind is ignored.
                if (kind == KPaid && !string.IsNullOrEmpty(text) && NameExists(text)) HostAdd(text);
                else if (kind == KRequest)
                    Send(NetworkManager.Singleton.CustomMessagingManager, ToAll, sender, 0, String.Join("\n", new List<string>(Paid).ToArray()));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Lunes payées une seule fois : message d'un joueur illisible (" + ex.Message + ")."); }
        }

        private static bool NameExists(string name)
        {
            foreach (object extended in Levels())
            {
                string value = _numberless.GetValue(extended, null) as string;
                if (string.Equals(value, name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static void OnList(ulong sender, FastBufferReader reader)
        {
            try
            {
                reader.ReadByteSafe(out byte kind);
                string text = ReadText(reader);
                Paid.Clear();
                // Replaces rather than merges, so the host's list wins; an empty or rejected text
                // clears the client's set.
                foreach (string name in text.Split('\n')) if (!string.IsNullOrEmpty(name)) Paid.Add(name);
                ApplyPrices();
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Lunes payées une seule fois : liste de l'hôte illisible (" + ex.Message + ")."); }
        }

        private static string ReadText(FastBufferReader reader)
        {
            reader.ReadValueSafe(out int length);
            // Same layout as Send: an int byte count followed by UTF-8 bytes. A count of 0 or
            // less, above 16384, or larger than what remains in the buffer gives an empty string.
            if (length <= 0 || length > 16384) return "";
            if (!reader.TryBeginRead(length)) return "";
            byte[] buffer = new byte[length];
            for (int i = 0; i < length; i++) reader.ReadByte(out buffer[i]);
            return System.Text.Encoding.UTF8.GetString(buffer);
        }

        private static void Send(CustomMessagingManager cmm, string channel, ulong target, byte kind, string text)
        {
            if (cmm == null) return;
            var raw = System.Text.Encoding.UTF8.GetBytes(text ?? "");
            // Capacity covers the text plus the one-byte kind and the four-byte length; if the
            // text bytes cannot be reserved, nothing is sent.
            using (FastBufferWriter writer = new FastBufferWriter(raw.Length + 16, Unity.Collections.Allocator.Temp))
            {
                writer.WriteByteSafe(kind);
                int length = raw.Length;
                writer.WriteValueSafe(in length);
                if (!writer.TryBeginWrite(raw.Length)) return;
                for (int i = 0; i < raw.Length; i++) writer.WriteByte(raw[i]);
                cmm.SendNamedMessage(channel, target, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        // ----- remise à zéro par l'hôte -------------------------------------------------------------------

        private static void FiredPostfix(GameNetworkManager __instance)
        {
            // Acts only on the hosting side: it clears the set, deletes the saved key, restores
            // prices and broadcasts the empty list so that clients clear theirs too.
            if (__instance == null || !__instance.isHostingGame) return;
            int count = Paid.Count;
            Paid.Clear();
            try { if (ES3.KeyExists(SaveKey, __instance.currentSaveFileName)) ES3.DeleteKey(SaveKey, __instance.currentSaveFileName); }
            catch { }
            ApplyPrices();
            Broadcast();
            Plugin.Log.LogInfo("Équipe virée : " + count + " lune(s) payée(s) remise(s) à zéro, chez l'hôte et chez les joueurs.");
        }

        /// <summary>
        /// Local only: forgets the set and puts prices back, so nothing stays at 0 after leaving a
        /// game.
        /// </summary>
        private static void DisconnectPostfix() { Paid.Clear(); RestoreAll(); }
    }
}
