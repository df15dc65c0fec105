/*
 * Harmony prefixes on the AudioSource time and timeSamples setters check each seek before Unity
 * applies it, and log the first suspicious ones together with the calling methods. A seek is
 * flagged when its clip is neither DecompressOnLoad nor Loaded, or when the requested value falls
 * outside the clip. The prefixes return void, so the real setter still runs with the unchanged
 * value. The static counter _seen is shared by both prefixes and ends all checking after eight
 * reports. Apply patches nothing unless both setters resolve.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// Diagnostic : « [Error:Unity] invalid seek position » sur FM Radio Mills (296 occurrences en 3 min d'exploration).
    /// On attrape les appels réels de lecture positionnée invalides (AudioSource.time = x ou timeSamples = n)
    /// et on note l'état du son au moment de l'appel + l'appelant, 8 cas au plus, puis plus rien.
    /// Rien n'est corrigé ici : l'appelant du cas attrapé nous indique la cause exacte.
    internal static class AudioSeekDiag
    {
        /// <summary>
        /// Number of reports written so far, shared by both prefixes; once it reaches 8, every
        /// later seek costs only this comparison.
        /// </summary>
        private static int _seen;
        /// <summary>
        /// Per-thread guard, true while a check runs, so a seek made on the same thread during the
        /// check or the report is not inspected in turn.
        /// </summary>
        [ThreadStatic] private static bool _busy;

        internal static bool Apply(Harmony h)
        {
            var st = AccessTools.PropertySetter(typeof(AudioSource), "time");
            var ss = AccessTools.PropertySetter(typeof(AudioSource), "timeSamples");
            // Both setters are looked up before either is patched, so a half-applied diagnostic
            // cannot happen.
            if (st == null || ss == null)
                return false;
            h.Patch(st, prefix: new HarmonyMethod(typeof(AudioSeekDiag), "TimePrefix"));
            h.Patch(ss, prefix: new HarmonyMethod(typeof(AudioSeekDiag), "SamplesPrefix"));
            return true;
        }

        private static void TimePrefix(AudioSource __instance, float value)
        {
            if (_seen >= 8 || _busy)
                return;
            _busy = true;
            try
            {
                var clip = __instance != null ? __instance.clip : null;
                if (clip == null)
                    return;
                string bad = null;
                // The load state is tested first, so an unloaded streamed clip is reported for its
                // state even when the value is in range. The bound is exclusive: on a loaded 21 s
                // clip, 30 and also exactly 21 are reported as out of range.
                if (clip.loadType != AudioClipLoadType.DecompressOnLoad &&
                    clip.loadState != AudioDataLoadState.Loaded)
                    bad = "son pas chargé (" + clip.loadState + ")";
                else if (value < 0f || value >= clip.length)
                    bad = "position " + value.ToString("0.00") + " s hors du son (" + clip.length.ToString("0.00") + " s)";
                if (bad != null)
                    Report(__instance, clip, bad);
            }
            catch { }
            finally { _busy = false; }
        }

        private static void SamplesPrefix(AudioSource __instance, int value)
        {
            if (_seen >= 8 || _busy)
                return;
            _busy = true;
            try
            {
                var clip = __instance != null ? __instance.clip : null;
                if (clip == null)
                    return;
                string bad = null;
                // Same rule in samples: a 44100-sample clip accepts 0 to 44099, and 44100 is
                // reported.
                if (clip.loadType != AudioClipLoadType.DecompressOnLoad &&
                    clip.loadState != AudioDataLoadState.Loaded)
                    bad = "son pas chargé (" + clip.loadState + ")";
                else if (value < 0 || value >= clip.samples)
                    bad = "échantillon " + value + " hors du son (" + clip.samples + ")";
                if (bad != null)
                    Report(__instance, clip, bad);
            }
            catch { }
            finally { _busy = false; }
        }

        private static void Report(AudioSource src, AudioClip clip, string bad)
        {
            // The counter rises before the trace is built, so a failure below still uses up one of
            // the eight slots.
            _seen++;
            // Les 6 premiers cadres, en sautant les nôtres et ceux d'AudioSource : qui pose la position.
            var st = new StackTrace(2, false);
            var frames = st.GetFrames();
            var who = new List<string>();
            if (frames != null)
            {
                foreach (var f in frames)
                {
                    var m = f.GetMethod();
                    if (m == null || m.DeclaringType == null)
                        continue;
                    string name = m.DeclaringType.FullName + "." + m.Name;
                    // Skipped frames do not count toward the six, so the list begins at the first
                    // method outside this namespace and outside types whose full name starts with
                    // UnityEngine.AudioSource.
                    if (name.StartsWith("PeldaRex.") || name.StartsWith("UnityEngine.AudioSource"))
                        continue;
                    who.Add(name + " [" + m.DeclaringType.Assembly.GetName().Name + "]");
                    if (who.Count >= 6)
                        break;
                }
            }
            // Callers are joined innermost first; "inconnu" is printed when the filter left none.
            // src is non-null here because the clip was read from it.
            Plugin.Log.LogWarning("Diagnostic son : position invalide sur « " + src.gameObject.name +
                " » (son « " + clip.name + " ») : " + bad +
                ". Appelé par : " + (who.Count > 0 ? string.Join(" ← ", who.ToArray()) : "inconnu") + ".");
        }
    }
}
