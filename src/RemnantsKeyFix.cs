/*
 * Makes config keys registered by the target mod pass through a cleaner before BepInEx sees them.
 * Apply scans every method in the assembly that holds the mod's config type for calls to the
 * four-parameter generic ConfigFile.Bind. It patches each such method with a transpiler that swaps
 * the call for BindText or BindDescription. Those helpers receive the same values, with the
 * ConfigFile first, and forward them to Bind after Clean has rewritten the section and key.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;

namespace PeldaRex
{
    internal static class RemnantsKeyFix
    {
        /// <summary>
        /// Reset before each Patch and raised by the transpiler, so after Patch returns it shows
        /// whether that method had a Bind call replaced.
        /// </summary>
        private static int _replaced;
        private static readonly HashSet<string> Logged = new HashSet<string>();

        internal static bool Apply(Harmony h)
        {
            Type config = TypeIndex.Find("Remnants.Data.Config");
            if (config == null) return false;

            Type[] types;
            try { types = config.Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types; }

            int n = 0;
            foreach (Type t in types)
            {
                if (t == null) continue;
                foreach (MethodInfo m in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (m.IsAbstract || m.ContainsGenericParameters) continue;
                    // The IL is read first so that only methods referencing Bind are patched; a
                    // body that cannot be read counts as not calling it.
                    if (!callsBind(m)) continue;
                    _replaced = 0;
                    h.Patch(m, transpiler: new HarmonyMethod(typeof(RemnantsKeyFix), "Transpiler"));
                    if (_replaced > 0) n++;
                }
            }
            if (n == 0) return false;
            Plugin.Log.LogInfo("Remnants : noms de réglages nettoyés des caractères interdits dans " + n + " fonction(s).");
            return true;
        }

        private static bool callsBind(MethodInfo m)
        {
            try
            {
                foreach (KeyValuePair<OpCode, object> i in PatchProcessor.ReadMethodBody(m))
                    if (isBind(i.Value as MethodInfo)) return true;
            }
            catch (Exception) { }
            return false;
        }

        private static bool isBind(MethodInfo mi)
        {
            if (mi == null || mi.Name != "Bind" || mi.DeclaringType != typeof(ConfigFile) || !mi.IsGenericMethod) return false;
            ParameterInfo[] ps = mi.GetParameters();
            // Matches only the overloads whose description is a string or a ConfigDescription, the
            // two cases the helpers cover.
            return ps.Length == 4 && ps[0].ParameterType == typeof(string) && ps[1].ParameterType == typeof(string)
                && (ps[3].ParameterType == typeof(string) || ps[3].ParameterType == typeof(ConfigDescription));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction code in instructions)
            {
                MethodInfo mi = code.operand as MethodInfo;
                if (isBind(mi))
                {
                    // The Bind type argument is reused to instantiate the matching generic helper.
                    Type t = mi.GetGenericArguments()[0];
                    string helper = mi.GetParameters()[3].ParameterType == typeof(string) ? "BindText" : "BindDescription";
                    // The instance call becomes a static call: the ConfigFile receiver already on
                    // the stack becomes the helper's first argument, so the stack layout does not
                    // change.
                    code.opcode = OpCodes.Call;
                    code.operand = AccessTools.Method(typeof(RemnantsKeyFix), helper).MakeGenericMethod(t);
                    _replaced++;
                }
                yield return code;
            }
        }

        public static ConfigEntry<T> BindText<T>(ConfigFile file, string section, string key, T value, string description)
        {
            return file.Bind(Clean(section), Clean(key), value, description);
        }

        public static ConfigEntry<T> BindDescription<T>(ConfigFile file, string section, string key, T value, ConfigDescription description)
        {
            return file.Bind(Clean(section), Clean(key), value, description);
        }

        private static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Each listed character maps to a fixed substitute; e.g. "Max [m]=5" becomes "Max
            // (m)-5".
            string cleaned = s.Replace('\'', '’').Replace('"', '”').Replace('[', '(').Replace(']', ')').Replace('=', '-').Replace('\\', '/').Replace('\n', ' ').Replace('\t', ' ');
            // Logs each distinct original name once, for up to 20 names.
            if (cleaned != s && Logged.Count < 20 && Logged.Add(s))
                Plugin.Log.LogInfo("Remnants : nom de réglage « " + s + " » écrit « " + cleaned + " » (caractère interdit par BepInEx).");
            return cleaned;
        }
    }
}
