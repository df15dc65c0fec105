/*
 * Rewrites SoulDev.SoulDevourerAI.moaiSoundPlayClientRpc so that its AudioSource.time assignments
 * go through SafeSeek. SafeSeek logs the clip's details once. For a clip that is not loaded, it
 * starts loading and hands the seek to a coroutine on Plugin.Instance. Otherwise it calls Seek,
 * which wraps an out-of-range point back into the clip. Note counts each adjustment and logs the
 * first five. Both counters are static and shared by every source.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// Soul Devourer : son de pleur de la ferme (CaveDwellersSoulDevourer 6.3.2, set_time de SoulDevourerAI.moaiSoundPlayClientRpc).
    /// Cause : en repartant d'un pleur interrompu, l'IA demande un point du son qui n'existe pas
    /// (ex. 30 s d'un son de 21 s) et le coup est marqué « consommé » ; comme le pleur revient
    /// vite, il repart encore plus loin dans le son. Ramené dans le son, repartant du début à la fin.
    internal static class SoulDevourerCryFix
    {
        /// <summary>
        /// Adjustments counted by Note, for loads and range changes alike.
        /// </summary>
        private static int _fixed;
        /// <summary>
        /// Set by the first call, so only one clip description is ever logged.
        /// </summary>
        private static bool _measured;

        internal static bool Apply(Harmony h)
        {
            var ai = TypeIndex.Find("SoulDev.SoulDevourerAI");
            var m = ai != null
                ? AccessTools.Method(ai, "moaiSoundPlayClientRpc")
                : null;
            if (m == null)
                return false;
            h.Patch(m, transpiler: new HarmonyMethod(typeof(SoulDevourerCryFix), nameof(Transpiler)));
            return true;
        }

        // Chaque « source.time = … » de la méthode passe par SafeSeek.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var setTime = AccessTools.PropertySetter(typeof(AudioSource), "time");
            var ours = AccessTools.Method(typeof(SoulDevourerCryFix), nameof(SafeSeek));
            int n = 0;
            foreach (var c in code)
            {
                if (c.Calls(setTime))
                {
                    c.opcode = System.Reflection.Emit.OpCodes.Call;
                    c.operand = ours;
                    n++;
                }
                yield return c;
            }
            if (n == 0)
                Plugin.Log.LogWarning("Soul Devourer : réglage de la position du pleur introuvable " +
                    "(version différente ?) : rien changé.");
        }

        private static void SafeSeek(AudioSource src, float t)
        {
            try
            {
                var clip = src != null ? src.clip : null;
                if (clip == null)
                    return;
                if (!_measured)
                {
                    _measured = true;
                    Plugin.Log.LogInfo("Soul Devourer : son de pleur « " + clip.name + " », durée " +
                        clip.length.ToString("0.00") + " s, chargement " + clip.loadType +
                        ", état " + clip.loadState + " (point demandé : " + t.ToString("0.00") + " s).");
                }
                if (clip.loadType != AudioClipLoadType.DecompressOnLoad &&
                    clip.loadState != AudioDataLoadState.Loaded)
                {
                    clip.LoadAudioData();
                    // Without a plugin instance the load still starts, but the requested point is
                    // never applied.
                    if (Plugin.Instance != null)
                        Plugin.Instance.StartCoroutine(SeekWhenLoaded(src, clip, t));
                    Note("son pas encore chargé : chargé, position posée dès qu'il est prêt");
                    return;
                }
                Seek(src, clip, t);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Soul Devourer : position du pleur pas posée (" + e.Message + ").");
            }
        }

        // Son « streamé » pas encore chargé : on le charge et on pose la position dès qu'il est en mémoire.
        private static System.Collections.IEnumerator SeekWhenLoaded(AudioSource src, AudioClip clip, float t)
        {
            // Waits at most 3 s of game time, and only while the state is Loading. A failed or
            // timed-out load, a destroyed source, or a clip swapped on the source ends the
            // coroutine without seeking.
            float until = Time.time + 3f;
            while (src != null && clip != null && clip.loadState == AudioDataLoadState.Loading &&
                   Time.time < until)
            {
                yield return null;
            }
            if (src == null || clip == null || src.clip != clip || clip.loadState != AudioDataLoadState.Loaded)
                yield break;
            // A source that stopped while the clip loaded is left alone.
            if (src.isPlaying)
                Seek(src, clip, t);
        }

        private static void Seek(AudioSource src, AudioClip clip, float t)
        {
            float len = clip.length;
            // Clips of 0.05 s or shorter are never seeked.
            if (len <= 0.05f)
                return;
            float target = t;
            // Points within 0.01 s of the end also count as outside.
            if (target < 0f || target >= len - 0.01f)
            {
                // The point is wrapped into [0, len). For 30 s on a 21 s clip this gives 9, and -2
                // gives 19. For 41.97 it gives 20.97, which falls within 0.05 s of the end and
                // restarts at 0.
                target = Mathf.Repeat(t, len);
                if (target >= len - 0.05f)
                    target = 0f;
                Note("point " + t.ToString("0.00") + " s hors du son (" + len.ToString("0.00") +
                    " s) : ramené à " + target.ToString("0.00") + " s");
            }
            src.time = target;
        }

        private static void Note(string what)
        {
            _fixed++;
            // Only the first five adjustments are logged; later ones are still counted.
            if (_fixed <= 5)
                Plugin.Log.LogInfo("Soul Devourer : pleur, " + what +
                    " (avant : « invalid seek position » et pleur repris au début).");
        }
    }
}
