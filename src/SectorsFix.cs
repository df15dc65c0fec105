/*
 * Patches LethalConstellations through reflection so that a sector's paid state follows a
 * persisted list of sector names. Apply resolves every type, method and field and installs patches
 * only when all of them exist, so every patch can use the cached members without null checks.
 * After UpdateConstellationUnlocks, ApplyPaidList rewrites each sector's paid flag from that list.
 * GetConstPrice then reads the flag, or the list, to return zero. When the host's save is reset,
 * the list is emptied, reapplied, saved and sent to the players, in that order.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using DunGen;
using Dissonance;
using Dissonance.Audio.Capture;
using Dissonance.Audio.Playback;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using System.Reflection;
using System.Reflection.Emit;
using Unity.Netcode;


namespace PeldaRex
{
    // LethalConstellations : un secteur à achat unique déjà payé, ou celui qui contient la
    // lune de départ, ne coûte plus rien ; l'état payé de chaque secteur suit la liste des
    // secteurs payés, remise à zéro quand l'équipe est virée.
    internal static class SectorsFix
    {
        /// <summary>
        /// Static List&lt;string&gt; of paid sector names, read and written with a null target.
        /// </summary>
        private static FieldInfo _paidList;
        private static FieldInfo _allSectors;
        /// <summary>
        /// The next four fields are instance fields of ClassMapper, read on each sector object;
        /// buyOnce and oneTimePurchase are unboxed as bool.
        /// </summary>
        private static FieldInfo _name;
        private static FieldInfo _buyOnce;
        private static FieldInfo _paid;
        private static FieldInfo _moons;
        /// <summary>
        /// Both are static methods that take the name list as their single argument.
        /// </summary>
        private static MethodInfo _save;
        private static MethodInfo _sync;
        // Remet à zéro les secteurs payés quand l'équipe est virée.
        internal static bool ResetWhenFired = true;

        /// <summary>
        /// Returns false without patching anything if any type or member is missing, so the game is
        /// never left partly patched.
        /// </summary>
        internal static bool Apply(Harmony h)
        {
            Type level = TypeIndex.Find("LethalConstellations.PluginCore.LevelStuff"), map = TypeIndex.Find("LethalConstellations.PluginCore.ClassMapper"),
                collections = TypeIndex.Find("LethalConstellations.PluginCore.Collections"),
                save = TypeIndex.Find("LethalConstellations.PluginCore.SaveManager"),
                network = TypeIndex.Find("LethalConstellations.Compat.NetworkThings");
            if (level == null || map == null || collections == null || save == null || network == null) return false;
            MethodInfo price = AccessTools.Method(level, "GetConstPrice"), unlocks = AccessTools.Method(map, "UpdateConstellationUnlocks"), buy = AccessTools.Method(map, "OneTimePurchase"), fired = AccessTools.Method(typeof(GameNetworkManager), "ResetSavedGameValues");
            _paidList = AccessTools.Field(collections, "ConstellationsOTP"); _allSectors = AccessTools.Field(collections, "ConstellationStuff"); _name = AccessTools.Field(map, "consName"); _buyOnce = AccessTools.Field(map, "buyOnce"); _paid = AccessTools.Field(map, "oneTimePurchase"); _moons = AccessTools.Field(map, "constelMoons");
            _save = AccessTools.Method(save, "SaveUnlocks"); _sync = AccessTools.Method(network, "SyncUnlockSet");
            if (price == null || unlocks == null || buy == null || fired == null || _paidList == null || _allSectors == null || _name == null || _buyOnce == null || _paid == null || _moons == null || _save == null || _sync == null) return false;
            h.Patch(price, postfix: new HarmonyMethod(typeof(SectorsFix), "PricePostfix"));
            h.Patch(unlocks, postfix: new HarmonyMethod(typeof(SectorsFix), "ApplyPaidList"));
            h.Patch(buy, prefix: new HarmonyMethod(typeof(SectorsFix), "BuyPrefix"), postfix: new HarmonyMethod(typeof(SectorsFix), "BuyPostfix"));
            // ResetWhenFired is read only here; changing it after Apply has no effect.
            if (ResetWhenFired) h.Patch(fired, postfix: new HarmonyMethod(typeof(SectorsFix), "FiredPostfix"));
            return true;
        }

        // Liste des noms des secteurs payés, enregistrée d'une partie à l'autre et remise à
        // zéro ici quand l'équipe est virée.
        private static List<string> PaidList() { return _paidList.GetValue(null) as List<string>; }

        /// <summary>
        /// Only buy-once sectors can count as paid. The live flag is checked first, then an exact,
        /// case-sensitive name match in the list, which covers a flag not yet refreshed by
        /// ApplyPaidList.
        /// </summary>
        private static bool IsPaid(object sector)
        {
            if (sector == null || !(bool)_buyOnce.GetValue(sector)) return false;
            if ((bool)_paid.GetValue(sector)) return true;
            List<string> paidNames = PaidList();
            string name = _name.GetValue(sector) as string;
            return paidNames != null && name != null && paidNames.Contains(name);
        }

        /// <summary>
        /// Strips leading non-letter characters from the default planet's name, for example "41
        /// Experimentation" becomes "Experimentation". It then compares the result, ignoring case,
        /// with each moon of the sector.
        /// </summary>
        private static bool IsStartSector(object sector)
        {
            StartOfRound round = StartOfRound.Instance;
            // A missing round or an out-of-range defaultPlanet index means no start sector, so
            // nothing is made free.
            if (round == null || round.levels == null || round.defaultPlanet < 0 || round.defaultPlanet >= round.levels.Length) return false;
            SelectableLevel level = round.levels[round.defaultPlanet];
            List<string> moons = _moons.GetValue(sector) as List<string>;
            if (level == null || moons == null) return false;
            string planet = level.PlanetName ?? "";
            int first = 0;
            while (first < planet.Length && !char.IsLetter(planet[first])) first++;
            planet = planet.Substring(first).Trim();
            foreach (string moon in moons) if (string.Equals(moon, planet, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Sets the flag both ways: a sector flagged as paid but absent from the list goes back to
        /// unpaid. A sector that is not buy-once is always set to false.
        /// </summary>
        private static void ApplyPaidList()
        {
            System.Collections.IList all = _allSectors.GetValue(null) as System.Collections.IList;
            if (all == null) return;
            List<string> paidNames = PaidList();
            foreach (object sector in all)
            {
                if (sector == null) continue;
                string name = _name.GetValue(sector) as string;
                bool paid = (bool)_buyOnce.GetValue(sector) && paidNames != null && name != null && paidNames.Contains(name);
                _paid.SetValue(sector, paid);
            }
        }

        // Un secteur déjà payé et celui qui contient la lune de départ sont gratuits.
        private static void PricePostfix(object[] __args, ref int __result)
        {
            // Only a positive price is changed; the first argument is taken as the sector object.
            if (__result > 0 && __args != null && __args.Length > 0 && __args[0] != null && (IsPaid(__args[0]) || IsStartSector(__args[0]))) __result = 0;
        }
        /// <summary>
        /// __state records the paid flag before the purchase, so BuyPostfix logs only a
        /// false-to-true change.
        /// </summary>
        private static void BuyPrefix(object __instance, out bool __state) { __state = __instance != null && (bool)_paid.GetValue(__instance); }
        private static void BuyPostfix(object __instance, bool __state)
        {
            if (__instance == null || __state || !(bool)_paid.GetValue(__instance)) return;
            Plugin.Log.LogInfo("Secteur « " + _name.GetValue(__instance) + " » ajouté aux secteurs payés : les prochains trajets vers lui sont gratuits.");
        }
        private static void FiredPostfix(GameNetworkManager __instance)
        {
            // Only the host resets and broadcasts; players receive the empty list through
            // SyncUnlockSet.
            if (__instance == null || !__instance.isHostingGame) return;
            List<string> paidNames = PaidList();
            // The count is read before the list is replaced, for the log line below.
            int count = paidNames != null ? paidNames.Count : 0;
            List<string> empty = new List<string>();
            _paidList.SetValue(null, empty);
            // The empty list must be stored before this call, so that every buy-once sector's flag
            // is cleared.
            ApplyPaidList();
            // Enregistrer ne suffit pas : la liste vide est aussi envoyée aux joueurs.
            try { _save.Invoke(null, new object[] { empty }); _sync.Invoke(null, new object[] { empty }); }
            catch (Exception e) { Plugin.Log.LogError("Secteurs : remise à zéro non enregistrée ou non envoyée aux joueurs.\n" + e); return; }
            // Reached only when both the save and the send succeeded, because the catch returns
            // early.
            Plugin.Log.LogInfo("Équipe virée : " + count + " secteur(s) payé(s) remis à zéro, chez l'hôte et chez les joueurs.");
        }
    }
}
