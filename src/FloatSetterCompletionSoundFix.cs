/*
 * Two steps keep AnimatedObjectFloatSetter from playing a missing completion clip. Before each
 * floor is generated, Prefix scans every setter, inactive ones and assets included, and gives
 * incomplete setters the completion clips of the first complete setter with the same pair of
 * movement clips. A transpiler on Update routes each PlayOneShot(clip) call through
 * PlayCompletion, which plays nothing when the clip is still null. Seen, Said and SaidSkip are
 * static, so each setter is filled once and each message is logged once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// AnimatedObjectFloatSetter joue son son de fin par AudioSource.PlayOneShot ; ces appels
    /// passent par PlayCompletion, qui ne joue rien quand l'objet n'a pas de son de fin. Avant
    /// la génération d'un étage, les mécanismes sans son de fin reçoivent ceux d'un mécanisme
    /// aux mêmes sons de mouvement.
    /// </summary>
    internal static class FloatSetterCompletionSoundFix
    {
        /// <summary>
        /// Instance IDs of setters Prefix has already examined; a setter is looked at only once,
        /// even if a later floor brings a matching original.
        /// </summary>
        private static readonly HashSet<int> Seen = new HashSet<int>();
        /// <summary>
        /// Root/name paths already reported by Prefix.
        /// </summary>
        private static readonly HashSet<string> Said = new HashSet<string>();

        /// <summary>
        /// Mécanismes déjà signalés comme muets en fin de mouvement.
        /// </summary>
        private static readonly HashSet<string> SaidSkip = new HashSet<string>();

        /// <summary>
        /// The single-clip overload, matched exactly so the transpiler leaves other overloads
        /// alone.
        /// </summary>
        private static readonly MethodInfo PlayOneShotClip =
            AccessTools.Method(typeof(AudioSource), "PlayOneShot", new Type[] { typeof(AudioClip) });

        internal static bool Apply(Harmony h)
        {
            // Without GenerateNewFloor nothing is patched; the Update transpiler is optional.
            MethodInfo generate = AccessTools.Method(typeof(RoundManager), "GenerateNewFloor");
            if (generate == null) return false;
            h.Patch(generate, prefix: new HarmonyMethod(typeof(FloatSetterCompletionSoundFix), "Prefix") { priority = Priority.First });

            MethodInfo update = AccessTools.Method(typeof(AnimatedObjectFloatSetter), "Update");
            if (update != null)
                h.Patch(update, transpiler: new HarmonyMethod(typeof(FloatSetterCompletionSoundFix), "Transpiler"));
            return true;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int remplaces = 0;
            foreach (CodeInstruction ins in instructions)
            {
                // The instance call leaves the AudioSource and the clip on the stack, which static
                // PlayCompletion(AudioSource, AudioClip) takes in the same order, so no other
                // instruction changes; MoveLabelsFrom keeps jumps that targeted the old call
                // landing on the new one.
                if (ins.Calls(PlayOneShotClip))
                {
                    remplaces++;
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(FloatSetterCompletionSoundFix), "PlayCompletion"))
                        .MoveLabelsFrom(ins);
                }
                else yield return ins;
            }
            // The count is logged only after the last instruction has been yielded, once Harmony
            // has read the whole sequence.
            Plugin.Log.LogInfo("Mécanismes animés : " + remplaces + " appel(s) du son de fin sautés quand l'objet n'en a pas (attendu : 2).");
        }

        private static void PlayCompletion(AudioSource source, AudioClip clip)
        {
            // A null clip is skipped and logged once under its path: "Lever" under root "Mine"
            // gives "Mine/Lever", and a source that is its own root gives just its name.
            if (clip != null) { source.PlayOneShot(clip); return; }
            string racine = source == null ? "?"
                : (source.transform.root != source.transform ? source.transform.root.name + "/" : "") + source.name;
            if (SaidSkip.Add(racine))
                Plugin.Log.LogInfo("Mécanisme animé « " + racine + " » : fin du mouvement sans son de fin (voulu par l'intérieur), aucun son joué.");
        }

        private static string Key(AudioClip a, AudioClip b)
        {
            // Null clips become "-", so a true clip named "creak" with no false clip gives
            // "creak|-".
            return (a != null ? a.name : "-") + "|" + (b != null ? b.name : "-");
        }

        /// <summary>
        /// Un mécanisme auquel il manque un son de fin reçoit ceux du premier mécanisme complet
        /// qui a les mêmes sons de mouvement ; faute de tel mécanisme, il reste muet en fin de
        /// mouvement.
        /// </summary>
        private static void Prefix()
        {
            try
            {
                AnimatedObjectFloatSetter[] tous = Resources.FindObjectsOfTypeAll<AnimatedObjectFloatSetter>();
                Dictionary<string, AnimatedObjectFloatSetter> sons = new Dictionary<string, AnimatedObjectFloatSetter>();
                foreach (AnimatedObjectFloatSetter s in tous)
                {
                    // First pass: only complete setters with at least one movement clip can serve
                    // as originals, so the key "-|-" never finds one; the first setter found for
                    // each key wins.
                    if (s == null || s.completionTrueAudio == null || s.completionFalseAudio == null) continue;
                    if (s.trueAudio == null && s.falseAudio == null) continue;
                    string k = Key(s.trueAudio, s.falseAudio);
                    if (!sons.ContainsKey(k)) sons[k] = s;
                }
                foreach (AnimatedObjectFloatSetter a in tous)
                {
                    // Second pass: setters missing either completion clip, each taken once.
                    if (a == null || (a.completionTrueAudio != null && a.completionFalseAudio != null)) continue;
                    if (!Seen.Add(a.GetInstanceID())) continue;
                    string racine = (a.transform.root != a.transform ? a.transform.root.name + "/" : "") + a.name;
                    AnimatedObjectFloatSetter orig;
                    // With no original for the same movement key, the setter is only logged, and
                    // PlayCompletion later skips its null clips.
                    if (sons.TryGetValue(Key(a.trueAudio, a.falseAudio), out orig) && orig != a)
                    {
                        // Only the missing clip is filled; a completion clip the setter already
                        // has is kept.
                        if (a.completionTrueAudio == null) a.completionTrueAudio = orig.completionTrueAudio;
                        if (a.completionFalseAudio == null) a.completionFalseAudio = orig.completionFalseAudio;
                        if (Said.Add(racine))
                            Plugin.Log.LogInfo("Mécanisme animé sans son de fin « " + racine + " » : reçoit les sons de fin de son original « "
                                + (orig.transform.root != orig.transform ? orig.transform.root.name + "/" : "") + orig.name + " » ("
                                + orig.completionTrueAudio.name + ", " + orig.completionFalseAudio.name + ").");
                    }
                    else if (Said.Add(racine))
                        Plugin.Log.LogInfo("Mécanisme animé sans son de fin « " + racine + " » (sons de mouvement " + Key(a.trueAudio, a.falseAudio)
                            + ") : aucun original au même son trouvé : fin du mouvement silencieuse, comme l’a voulu l’intérieur.");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Mécanismes animés sans son de fin : " + e.GetType().Name + " : " + e.Message); }
        }
    }
}
