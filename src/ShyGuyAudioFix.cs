/*
 * Rewrites ShyGuy.AI.ShyGuyAI.PlayAudioFxOnLocalClient so that every AudioSource.time assignment
 * in it goes to SafeSeek instead. SafeSeek takes the same source and float from the stack. It
 * starts loading a clip that is not yet loaded and skips that seek. It applies positions inside
 * the clip and drops the rest, leaving the current position as it was.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// Shy Guy (Shy Guy IA 1.0.9) : sa ligne générée peut dépasser la fin du son posé dans l'enclos (Dust Till Dawn).
    /// Fixé dans la méthode qui impose la position du son (PlayAudioFxOnLocalClient).
    internal static class ShyGuyAudioFix
    {
        /// <summary>
        /// Count of not-loaded cases; only the first three are logged.
        /// </summary>
        private static int _n;

        internal static bool Apply(Harmony h)
        {
            var ai = TypeIndex.Find("ShyGuy.AI.ShyGuyAI");
            var m = ai != null ? AccessTools.Method(ai, "PlayAudioFxOnLocalClient") : null;
            if (m == null)
                return false;
            h.Patch(m, transpiler: new HarmonyMethod(typeof(ShyGuyAudioFix), nameof(Transpiler)));
            return true;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var setTime = AccessTools.PropertySetter(typeof(AudioSource), "time");
            var ours = AccessTools.Method(typeof(ShyGuyAudioFix), nameof(SafeSeek));
            int n = 0;
            foreach (var c in code)
            {
                // The static SafeSeek takes the instance as its first argument, so replacing
                // callvirt with call needs no other change to the stack.
                if (c.Calls(setTime))
                {
                    c.opcode = System.Reflection.Emit.OpCodes.Call;
                    c.operand = ours;
                    n++;
                }
                yield return c;
            }
            // This runs only after Harmony has consumed the whole sequence, and warns when no
            // setter call matched.
            if (n == 0)
                Plugin.Log.LogWarning("Shy Guy : réglage de la position du son introuvable (version différente ?) : rien changé.");
        }

        private static void SafeSeek(AudioSource src, float t)
        {
            try
            {
                var clip = src != null ? src.clip : null;
                if (clip == null)
                    return;
                // DecompressOnLoad clips count as loaded whatever their load state.
                bool loaded = clip.loadType == AudioClipLoadType.DecompressOnLoad ||
                              clip.loadState == AudioDataLoadState.Loaded;
                if (!loaded)
                {
                    // not loaded yet : load it so the next seek can land (leaving the stream at 0).
                    clip.LoadAudioData();
                    // The pre-increment makes calls 1 to 3 log.
                    if (++_n <= 3)
                    {
                        Plugin.Log.LogInfo("Shy Guy : son « " + clip.name + " » pas encore chargé : chargé, position laissée au début " +
                                           "(avant : « invalid seek position »).");
                    }
                    return;
                }
                // The range is half-open: on a 21 s clip, 20.9 is applied, while 21 or 30 is
                // dropped and the source keeps its current position.
                if (t >= 0f && t < clip.length)
                    src.time = t;
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so the patched method carries on after the
                // seek.
                Plugin.Log.LogWarning("Shy Guy : position du son pas posée (" + e.Message + ").");
            }
        }
    }
}
