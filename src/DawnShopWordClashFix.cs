/*
 * When a shop item from the Dawn registry is about to be registered and its lowercased name
 * already matches a terminal keyword, the item is renamed to a free word for the length of
 * TryRegisterItemIntoShop and then renamed back. Apply resolves the reflected members once. Prefix
 * reads those members, builds the word and passes the real name to Finalizer through Harmony's
 * __state. Finalizer puts the real name back whether or not registration threw.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// Quand le mot du terminal tiré du nom d'un objet du magasin (Dawn) est déjà pris, l'objet
    /// est enregistré sous un mot préfixé par son espace de noms, puis son nom d'origine est
    /// rétabli après l'enregistrement.
    /// </summary>
    internal static class DawnShopWordClashFix
    {
        /// <summary>
        /// Namespaces whose prefix is fixed here instead of being built by Clean; the lookup is
        /// ordinal, so the match is case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, string> Prefixes = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "y4ngz_upgrades", "y4" },
            { "yfourngz_upgrades", "y4" },
        };

        private static MethodInfo _getInfo;
        private static PropertyInfo _shopInfo, _key, _ns;
        private static PropertyInfo _terminal;

        /// <summary>
        /// Returns false without patching when the registration method, GetDawnInfo or the terminal
        /// Instance property is missing, or when the info type lacks ShopInfo or Key. Namespace is
        /// optional: without it _ns stays null and Prefix uses an empty prefix.
        /// </summary>
        internal static bool Apply(Harmony h)
        {
            Type reg = TypeIndex.Find("Dawn.ItemRegistrationHandler");
            Type ext = TypeIndex.Find("Dawn.ItemExtensions");
            Type refs = TypeIndex.Find("Dawn.Internal.TerminalRefs");
            MethodInfo m = reg != null ? AccessTools.Method(reg, "TryRegisterItemIntoShop") : null;
            _getInfo = ext != null ? AccessTools.Method(ext, "GetDawnInfo") : null;
            _terminal = refs != null ? AccessTools.Property(refs, "Instance") : null;
            if (m == null || _getInfo == null || _terminal == null) return false;
            _shopInfo = AccessTools.Property(_getInfo.ReturnType, "ShopInfo");
            _key = AccessTools.Property(_getInfo.ReturnType, "Key");
            if (_shopInfo == null || _key == null) return false;
            _ns = AccessTools.Property(_key.PropertyType, "Namespace");
            h.Patch(m, prefix: new HarmonyMethod(typeof(DawnShopWordClashFix), "Prefix"),
                finalizer: new HarmonyMethod(typeof(DawnShopWordClashFix), "Finalizer"));
            return true;
        }

        /// <summary>
        /// Lowercases the text and keeps only letters and digits, treating null as empty; for
        /// example "Jet Pack-2" gives "jetpack2".
        /// </summary>
        private static string Clean(string s)
        {
            StringBuilder b = new StringBuilder();
            string src = (s ?? "").ToLowerInvariant();
            for (int i = 0; i < src.Length; i++)
            {
                char c = src[i];
                if (char.IsLetterOrDigit(c)) b.Append(c);
            }
            return b.ToString();
        }

        /// <summary>
        /// __state stays null unless the name is changed, which tells Finalizer there is nothing to
        /// restore; items without shop info, and a terminal without keywords, leave everything as
        /// is.
        /// </summary>
        private static void Prefix(Item item, out string __state)
        {
            __state = null;
            try
            {
                if (item == null || string.IsNullOrEmpty(item.itemName)) return;
                object info = _getInfo.Invoke(null, new object[] { item });
                if (info == null || _shopInfo.GetValue(info) == null) return;
                Terminal t = _terminal.GetValue(null) as Terminal;
                if (t == null || t.terminalNodes == null || t.terminalNodes.allKeywords == null) return;
                // Déjà en vente : on ne change pas son mot d'achat.
                if (t.buyableItemsList != null && Array.IndexOf(t.buyableItemsList, item) >= 0) return;

                string itemWord = item.itemName.ToLowerInvariant();
                // Keyword asset names and keyword words both count as taken; the test below uses
                // the whole lowercased item name, spaces included, not its Clean form.
                HashSet<string> taken = new HashSet<string>(StringComparer.Ordinal);
                foreach (TerminalKeyword k in t.terminalNodes.allKeywords)
                {
                    if (k == null) continue;
                    taken.Add(k.name);
                    if (k.word != null) taken.Add(k.word);
                }
                if (!taken.Contains(itemWord)) return;

                object key = _key.GetValue(info);
                string ns = key != null && _ns != null ? _ns.GetValue(key) as string : null;
                string prefix, pref;
                // With no namespace the prefix is empty, so "Shovel" tries "shovel", finds it
                // taken and ends as "shovel2".
                if (ns != null && Prefixes.TryGetValue(ns, out pref)) prefix = pref;
                else prefix = Clean(ns);
                // Mot préfixé par l'espace de noms, numéroté tant qu'il est pris.
                string preferred = prefix + Clean(item.itemName);
                string candidate = preferred;
                // Numbering starts at 2: with prefix "y4" and name "Shovel", "y4shovel" is tried
                // first, then "y4shovel2", "y4shovel3", until one is free.
                for (int n = 2; taken.Contains(candidate); n++) candidate = prefix + Clean(item.itemName) + n;
                __state = item.itemName;
                item.itemName = candidate;
                Plugin.Log.LogInfo("Magasin : « " + __state + " » (" + (ns ?? "?") + ") : le mot « " + itemWord + " » est déjà pris par un autre objet ; mot d'achat à lui : « " + candidate + " » (buy " + candidate + ", info " + candidate + ").");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Magasin : vérification des mots en double impossible (" + e.GetType().Name + " : " + e.Message + ")."); }
        }

        /// <summary>
        /// Runs after the original even when it throws; returning __exception lets any error
        /// propagate unchanged while the item keeps its real name outside the call.
        /// </summary>
        private static Exception Finalizer(Item item, string __state, Exception __exception)
        {
            if (__state != null && item != null) item.itemName = __state;
            return __exception;
        }
    }
}
