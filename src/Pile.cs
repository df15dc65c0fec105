using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace PeldaRex
{
    /// <summary>Fragments de pile d'appel pour les diagnostics.</summary>
    internal static class Pile
    {
        /// <summary>
        /// Pile d'appel résumée : types hors de ce mod, d'Unity et de Harmony, méthodes, du plus proche au plus lointain,
        /// au plus max frames retenues, en sautant skip premières frames. Diagnostics uniquement.
        /// </summary>
        internal static string Caller(int skip, int max = 4)
        {
            try
            {
                // The extra 1 drops this Caller frame, so skip counts from whoever called Caller.
                StackTrace st = new StackTrace(skip + 1, false);
                List<string> parts = new List<string>();
                // max limits kept entries, not scanned frames. Filtered frames do not use it up.
                for (int i = 0; i < st.FrameCount && parts.Count < max; i++)
                {
                    MethodBase m = st.GetFrame(i).GetMethod();
                    if (m == null || m.DeclaringType == null) continue;
                    // FullName can be null, so Name is the fallback.
                    string t = m.DeclaringType.FullName ?? m.DeclaringType.Name;
                    if (t.StartsWith("PeldaRex", StringComparison.Ordinal)) continue;
                    if (t.StartsWith("UnityEngine.", StringComparison.Ordinal)) continue;
                    if (t.StartsWith("Unity.Netcode", StringComparison.Ordinal)) continue;
                    if (t.StartsWith("HarmonyLib", StringComparison.Ordinal)) continue;
                    parts.Add(t + "." + m.Name);
                }
                // "?" is returned both when every frame was filtered out and when building the
                // trace throws.
                return parts.Count > 0 ? String.Join(" ← ", parts.ToArray()) : "?";
            }
            catch (Exception)
            {
                return "?";
            }
        }
    }
}
