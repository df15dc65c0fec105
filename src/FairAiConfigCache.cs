/*
 * Remembers the true/false answers of FairAI's Can and CanMob so that repeated calls with the same
 * arguments skip the original. Apply finds the plugin's static Instance and its ConfigFile,
 * subscribes Clear to the SettingChanged and ConfigReloaded events, and then patches Can, and
 * CanMob when it exists, with a prefix and a postfix. On a hit the prefix sets the result and
 * returns false, so the original is skipped. On a miss the original runs and the postfix stores
 * its answer. Every dictionary access holds a lock on Cache.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// FairAI relit ses réglages (BepInEx ConfigFile) à chaque appel de Can/CanMob.
    /// Les réponses sont mémorisées et oubliées quand un réglage change, quand le fichier
    /// est relu, ou quand le nombre d'entrées du ConfigFile change.
    /// </summary>
    internal static class FairAiConfigCache
    {
        /// <summary>
        /// Keys carry a prefix so the two methods never share an entry, for example Can("x") gives
        /// "C|x" and CanMob("a","b","c") gives "M|a|b|c".
        /// </summary>
        private static readonly Dictionary<string, bool> Cache = new Dictionary<string, bool>();
        private static ConfigFile _cfg;
        /// <summary>
        /// Starting at -1 means the first Lookup always sees a changed count, clears the cache and
        /// lets the original run.
        /// </summary>
        private static int _count = -1;
        private static long _hits;
        private static bool _said;

        internal static bool Apply(Harmony h)
        {
            Type plugin = TypeIndex.Find("FairAI.Plugin");
            var can = plugin == null ? null : AccessTools.Method(plugin, "Can", new[] { typeof(string) });
            var mob = plugin == null ? null : AccessTools.Method(plugin, "CanMob", new[] { typeof(string), typeof(string), typeof(string) });
            var instanceField = plugin == null ? null : AccessTools.Field(plugin, "Instance");
            // Can and Instance are required, while CanMob is optional.
            if (can == null || instanceField == null) return false;
            var plug = instanceField.GetValue(null) as BepInEx.BaseUnityPlugin;
            if (plug == null) return false;
            _cfg = plug.Config;
            _cfg.SettingChanged += (s, e) => Clear();
            _cfg.ConfigReloaded += (s, e) => Clear();
            h.Patch(can, prefix: new HarmonyMethod(typeof(FairAiConfigCache), "CanPrefix"),
                postfix: new HarmonyMethod(typeof(FairAiConfigCache), "CanPostfix"));
            if (mob != null)
            {
                h.Patch(mob, prefix: new HarmonyMethod(typeof(FairAiConfigCache), "MobPrefix"),
                    postfix: new HarmonyMethod(typeof(FairAiConfigCache), "MobPostfix"));
            }
            return true;
        }

        private static void Clear()
        {
            lock (Cache)
            {
                Cache.Clear();
            }
        }

        private static bool Lookup(string key, ref bool __result)
        {
            lock (Cache)
            {
                int c = _cfg.Count;
                // When the number of config entries changes, the cache is emptied and true lets
                // the original run, so its postfix stores a fresh answer.
                if (c != _count) { _count = c; Cache.Clear(); return true; }
                if (!Cache.TryGetValue(key, out bool v)) return true;
                __result = v;
                _hits++;
                if (!_said && _hits >= 1000)
                {
                    _said = true;
                    Plugin.Log.LogInfo("FairAI : réglages relus depuis la mémoire au lieu de parcourir ses 1 380 réglages à chaque image (1 000 recherches évitées ; message affiché une fois).");
                }
                return false;
            }
        }

        private static void Store(string key, bool value)
        {
            lock (Cache) Cache[key] = value;
        }

        private static bool CanPrefix(string __0, ref bool __result)
        {
            // A null argument bypasses the cache, and the postfix stores nothing for it.
            return __0 == null || Lookup("C|" + __0, ref __result);
        }

        private static void CanPostfix(string __0, bool __result)
        {
            if (__0 != null) Store("C|" + __0, __result);
        }

        private static bool MobPrefix(string __0, string __1, string __2, ref bool __result)
        {
            // If any of the three arguments is null, the cache is not used.
            return __0 == null || __1 == null || __2 == null || Lookup("M|" + __0 + "|" + __1 + "|" + __2, ref __result);
        }

        private static void MobPostfix(string __0, string __1, string __2, bool __result)
        {
            if (__0 != null && __1 != null && __2 != null) Store("M|" + __0 + "|" + __1 + "|" + __2, __result);
        }
    }
}
