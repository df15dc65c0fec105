/*
 * Copies static RPC handlers from NetworkManager's static RPC table into the per-type tables that
 * NetworkBehaviour keeps. Apply groups the legacy handlers by declaring type, then gives every
 * concrete NetworkBehaviour in those assemblies the handlers declared on it and its ancestors, and
 * stores the result in Pending. Types already present in the current table are merged at once. The
 * rest are merged by a postfix on InitializeVariables when an instance of that type first
 * initializes. Each type is merged at most once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;

namespace PeldaRex
{
    internal static class LegacyRpcBridge
    {
        /// <summary>
        /// Handlers waiting to be merged, keyed by concrete NetworkBehaviour type; Merge removes an
        /// entry as soon as it runs for that type.
        /// </summary>
        private static readonly Dictionary<Type, List<KeyValuePair<uint, MethodInfo>>> Pending = new Dictionary<Type, List<KeyValuePair<uint, MethodInfo>>>();
        /// <summary>
        /// Used as a map from NetworkBehaviour type to its own dictionary of RPC id to handler.
        /// </summary>
        private static System.Collections.IDictionary _current;
        private static Type _handlerType;
        private static int _relayed;

        internal static bool Apply(Harmony h)
        {
            FieldInfo legacyField = AccessTools.Field(typeof(NetworkManager), "__rpc_func_table");
            FieldInfo currentField = AccessTools.Field(typeof(NetworkBehaviour), "__rpc_func_table");
            _handlerType = typeof(NetworkBehaviour).GetNestedType("RpcReceiveHandler", BindingFlags.NonPublic | BindingFlags.Public);
            MethodInfo init = AccessTools.Method(typeof(NetworkBehaviour), "InitializeVariables");
            System.Collections.IDictionary legacy = legacyField != null ? legacyField.GetValue(null) as System.Collections.IDictionary : null;
            _current = currentField != null ? currentField.GetValue(null) as System.Collections.IDictionary : null;
            if (legacy == null || _current == null || _handlerType == null || init == null) return false;

            // 1. Lire les messages à l'ancienne des mods, classés par type déclarant.
            Dictionary<System.Type, List<KeyValuePair<uint, MethodInfo>>> byDeclarer = new Dictionary<System.Type, List<KeyValuePair<uint, MethodInfo>>>();
            foreach (System.Collections.DictionaryEntry e in legacy)
            {
                System.Delegate d = e.Value as System.Delegate;
                // Only static methods with a uint key are kept, since Merge rebuilds them as
                // delegates with no target instance.
                if (d == null || d.Method == null || !d.Method.IsStatic || d.Method.DeclaringType == null || !(e.Key is uint)) continue;
                List<KeyValuePair<uint, MethodInfo>> list;
                if (!byDeclarer.TryGetValue(d.Method.DeclaringType, out list)) byDeclarer[d.Method.DeclaringType] = list = new List<KeyValuePair<uint, MethodInfo>>();
                list.Add(new KeyValuePair<uint, MethodInfo>((uint)e.Key, d.Method));
            }
            if (byDeclarer.Count == 0) { Plugin.Log.LogInfo("Messages réseau à l'ancienne : aucun mod ne s'en sert, rien à relayer."); return true; }

            // 2. Mettre le relais en attente sur chaque NetworkBehaviour descendant d'une classe déclarante.
            List<string> names = new List<string>();
            foreach (Assembly asm in byDeclarer.Keys.Select(x => x.Assembly).Distinct())
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(x => x != null).ToArray(); }
                foreach (Type type in types)
                {
                    if (type.IsAbstract || !typeof(NetworkBehaviour).IsAssignableFrom(type)) continue;
                    List<KeyValuePair<uint, MethodInfo>> all = new List<KeyValuePair<uint, MethodInfo>>();
                    // The walk stops before NetworkBehaviour, so a subclass inherits handlers
                    // declared on any base class; e.g. C : B : NetworkBehaviour, with two handlers
                    // on B and one on C, gets all three.
                    for (Type b = type; b != null && b != typeof(NetworkBehaviour); b = b.BaseType)
                    {
                        List<KeyValuePair<uint, MethodInfo>> own;
                        if (byDeclarer.TryGetValue(b, out own)) all.AddRange(own);
                    }
                    // Types with no declaring ancestor stay out of Pending, so AfterInit ignores
                    // them.
                    if (all.Count == 0) continue;
                    Pending[type] = all;
                    names.Add(type.Name + " ×" + all.Count);
                }
            }
            // ToList copies the keys first because Merge removes entries from Pending inside this
            // loop.
            foreach (Type type in Pending.Keys.ToList())
            {
                if (_current.Contains(type)) Merge(type);
            }
            h.Patch(init, postfix: new HarmonyMethod(typeof(LegacyRpcBridge), "AfterInit"));
            Plugin.Log.LogInfo("Messages réseau à l'ancienne : " + names.Count + " type(s) à relayer vers la table du Netcode actuel (" + string.Join(", ", names.ToArray()) + "), ajoutés à côté des messages du jeu à la première apparition de chaque monstre ou objet. Avant : reçus mais jamais traités (monstres de SmilingCritters et LethalPlaytime pas synchronisés).");
            return true;
        }

        private static void AfterInit(NetworkBehaviour __instance)
        {
            // Once every type has been merged, each initialization returns here at once.
            if (Pending.Count == 0 || __instance == null) return;
            Type type = __instance.GetType();
            // Types whose table does not exist yet stay pending for a later instance.
            if (Pending.ContainsKey(type) && _current.Contains(type)) Merge(type);
        }

        private static void Merge(Type t)
        {
            List<KeyValuePair<uint, MethodInfo>> list;
            if (!Pending.TryGetValue(t, out list)) return;
            // The entry is removed before the table lookup, so a type whose table entry is not a
            // dictionary is dropped rather than retried.
            Pending.Remove(t);
            System.Collections.IDictionary table = _current[t] as System.Collections.IDictionary;
            if (table == null) return;
            int game = table.Count;
            int added = 0;
            foreach (KeyValuePair<uint, MethodInfo> p in list)
            {
                // Ids the game has already registered for the type win, and a legacy handler never
                // replaces them.
                if (table.Contains(p.Key)) continue;
                try
                {
                    // CreateDelegate throws when a method's signature does not fit the handler
                    // type, and only that entry is skipped.
                    table[p.Key] = Delegate.CreateDelegate(_handlerType, p.Value);
                    added++;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Messages réseau à l'ancienne : " + t.Name + "." + p.Value.Name + " pas relayé (" + ex.Message + ").");
                }
            }
            _relayed += added;
            Plugin.Log.LogInfo("Messages réseau à l'ancienne : " + t.Name + " : " + added + " relayé(s) à côté des " + game + " messages du jeu ; total relayé : " + _relayed + ".");
        }
    }
}
