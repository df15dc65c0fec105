// Sons d'animation (PlayAudioAnimationEvent) dont la source est nulle : une AudioSource trouvée sur l'objet, ses
// enfants ou ses parents est branchée avant le son ; sans aucune source, le son est sauté au lieu d'une
// NullReferenceException. Les premiers cas sont écrits au journal.
// Priorité 600 : avant les autres patches de ces méthodes.
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// Every patched PlayAudio method shares one prefix, so the counters and the log set below are
    /// shared across all of them for the whole process.
    /// </summary>
    internal static class AnimationSoundSourceFix
    {
        /// <summary>
        /// These two counters only feed the log text. They keep rising after the log lines stop.
        /// </summary>
        private static int _repaired;
        private static int _skipped;
        /// <summary>
        /// Keys are the object path plus "|r" (repaired) or "|s" (skipped), so one object can be
        /// logged once for each case. The Count &lt; 6 checks cap repaired and skipped lines
        /// together at six.
        /// </summary>
        private static readonly HashSet<string> _said = new HashSet<string>();

        internal static bool Apply(Harmony h)
        {
            // Priority.High makes Harmony run this prefix before lower-priority prefixes on the
            // same methods, so the source is already filled in when they run.
            var p = new HarmonyMethod(typeof(AnimationSoundSourceFix), nameof(Prefix)) { priority = Priority.High };
            int n = 0;
            // DeclaredOnly leaves out inherited methods. Only public instance methods whose name
            // starts with "PlayAudio" and which take no arguments are patched. The method returns
            // false when none matched.
            foreach (MethodInfo m in typeof(PlayAudioAnimationEvent).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (m.Name.StartsWith("PlayAudio", StringComparison.Ordinal) && m.GetParameters().Length == 0)
                {
                    h.Patch(m, p);
                    n++;
                }
            }

            return n > 0;
        }

        /// <summary>
        /// The exact name "PlayAudio2RandomClip" and any name beginning "PlayAudioB" use
        /// audioToPlayB. Every other patched method uses audioToPlay.
        /// </summary>
        private static bool UsesSourceB(string name)
        {
            return name == "PlayAudio2RandomClip" || name.StartsWith("PlayAudioB", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returning true runs the original and false skips it. Any exception here returns true, so
        /// the original then runs as if unpatched.
        /// </summary>
        private static bool Prefix(PlayAudioAnimationEvent __instance, MethodBase __originalMethod)
        {
            try
            {
                if (__instance == null || __originalMethod == null)
                {
                    return true;
                }

                bool useB = UsesSourceB(__originalMethod.Name);
                AudioSource already = useB ? __instance.audioToPlayB : __instance.audioToPlay;
                if (already != null)
                {
                    return true;
                }

                // The first hit wins, searching the object itself, then its children (inactive
                // ones included), then its parents. For example, with no AudioSource on the object
                // but one on an inactive child, that child's source is used.
                AudioSource src = __instance.GetComponent<AudioSource>();
                if (src == null)
                {
                    src = __instance.GetComponentInChildren<AudioSource>(true);
                }

                if (src == null)
                {
                    src = __instance.GetComponentInParent<AudioSource>();
                }

                // This is computed before the branch because both log messages need it.
                string pathNow = AnimationSoundSourceFix.Path(__instance.transform);
                if (src != null)
                {
                    if (useB)
                    {
                        // The source is stored in the field, so later calls on the same instance
                        // return early at the already check without searching again.
                        __instance.audioToPlayB = src;
                    }
                    else
                    {
                        __instance.audioToPlay = src;
                    }

                    _repaired++;
                    if (_said.Count < 6 && _said.Add(pathNow + "|r"))
                    {
                        Plugin.Log.LogInfo("Son d'animation sans source (" + __originalMethod.Name + ") : objet « " + pathNow + " » : source « " + AnimationSoundSourceFix.Path(src.transform) + " » branchée (réparé : " + _repaired + ").");
                    }

                    return true;
                }

                _skipped++;
                if (_said.Count < 6 && _said.Add(pathNow + "|s"))
                {
                    Plugin.Log.LogInfo("Son d'animation sans source (" + __originalMethod.Name + ") : objet « " + pathNow + " » : aucune source de son sur l'objet, rien à jouer : son sauté (au lieu d'une NullReferenceException ; sautés : " + _skipped + ").");
                }

                // Nothing is stored in this case, so every later call searches again, skips the
                // sound again and adds to _skipped again.
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// The path is built upward, "parent/child", from at most 8 ancestors; any higher ones are
        /// left off. For C under B under A the result is "A/B/C". The other fixes also use it for
        /// their log text.
        /// </summary>
        internal static string Path(Transform t)
        {
            string path = t.name;
            int guard = 0;
            for (Transform p = t.parent; p != null && guard < 8; p = p.parent, guard++)
            {
                path = p.name + "/" + path;
            }

            return path;
        }
    }
}
