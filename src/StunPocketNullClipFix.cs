/*
 * Transpiles EnemyAI.SetEnemyStunned and GrabbableObject.PocketItem so that each call to the
 * matching AudioSource.PlayOneShot overload becomes a static call to JouerStun or JouerPoche.
 * These helpers play the clip only when it is non-null; otherwise they log a described message
 * through Dire. Apply resets _remplaces, patches both methods, and reports success only if both
 * transpilers replaced at least one call. Harmony runs a transpiler during Patch, so the counter
 * is already set when Apply returns. Dire keeps each text in a set, so each distinct text is
 * logged once, up to 30 texts.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace PeldaRex
{
    // ================================================================
    //  « PlayOneShot was called with a null AudioClip » : les appels
    //  à AudioSource.PlayOneShot de EnemyAI.SetEnemyStunned et de
    //  GrabbableObject.PocketItem passent par une aide qui joue le
    //  son quand le clip existe et, sinon, ne joue rien et le
    //  signale une fois par texte.
    // ================================================================
    internal static class StunPocketNullClipFix
    {
        /// <summary>
        /// Texts already logged. Both helpers share this set, and nothing ever empties it, so the
        /// 30-text limit holds for as long as the class is loaded.
        /// </summary>
        private static readonly HashSet<string> _dits = new HashSet<string>();
        private static int _remplaces;

        internal static bool Apply(Harmony h)
        {
            _remplaces = 0;
            var stun = AccessTools.Method(typeof(EnemyAI), "SetEnemyStunned");
            var poche = AccessTools.Method(typeof(GrabbableObject), "PocketItem");
            if (stun == null || poche == null) return false;
            h.Patch(stun, transpiler: new HarmonyMethod(typeof(StunPocketNullClipFix), "TranspilerStun"));
            h.Patch(poche, transpiler: new HarmonyMethod(typeof(StunPocketNullClipFix), "TranspilerPoche"));
            return _remplaces >= 2; // les deux méthodes doivent avoir été modifiées
        }

        // EnemyAI.SetEnemyStunned : PlayOneShot(clip).
        private static IEnumerable<CodeInstruction> TranspilerStun(IEnumerable<CodeInstruction> instructions)
        {
            // Resolving the exact one-argument overload keeps the two-argument PlayOneShot calls
            // out of this replacement. The pocket transpiler does the reverse.
            var cible = AccessTools.Method(typeof(AudioSource), "PlayOneShot", new[] { typeof(AudioClip) });
            var aide = AccessTools.Method(typeof(StunPocketNullClipFix), "JouerStun");
            return Remplacer(instructions, cible, aide, "étourdissement");
        }
        // GrabbableObject.PocketItem : PlayOneShot(clip, volume).
        private static IEnumerable<CodeInstruction> TranspilerPoche(IEnumerable<CodeInstruction> instructions)
        {
            var cible = AccessTools.Method(typeof(AudioSource), "PlayOneShot", new[] { typeof(AudioClip), typeof(float) });
            var aide = AccessTools.Method(typeof(StunPocketNullClipFix), "JouerPoche");
            return Remplacer(instructions, cible, aide, "poche");
        }

        // Remplace chaque appel à la cible par un appel statique à l'aide, qui reprend
        // les étiquettes et les blocs d'exception de l'instruction remplacée.
        private static IEnumerable<CodeInstruction> Remplacer(IEnumerable<CodeInstruction> instructions, MethodInfo cible, MethodInfo aide, string quoi)
        {
            int n = 0;
            foreach (var i in instructions)
            {
                if ((i.opcode == OpCodes.Callvirt || i.opcode == OpCodes.Call) && i.operand is MethodInfo m && m == cible)
                {
                    n++;
                    // The helper's parameters mirror what is already on the stack: source, clip
                    // and, in the pocket case, volume. Swapping the instance call for a static
                    // call therefore needs no other instruction. Moving the labels and exception
                    // blocks keeps jumps that targeted the old call landing on the new one.
                    yield return new CodeInstruction(OpCodes.Call, aide)
                        .MoveLabelsFrom(i)
                        .MoveBlocksFrom(i);
                    continue;
                }
                yield return i;
            }
            // Each transpiler adds at most one to _remplaces, however many calls it replaced, so a
            // total of two means both methods were changed.
            _remplaces += n > 0 ? 1 : 0;
            if (n == 0) Plugin.Log.LogWarning("Sons vides (" + quoi + ") : appel du son introuvable, rien n'a été changé (B-257).");
        }

        private static void JouerStun(AudioSource source, AudioClip clip)
        {
            if (source == null) return;
            if (clip != null) { source.PlayOneShot(clip); return; }
            // GetComponentInParent searches the source's object and its ancestors. The message
            // falls back to the source's own name only when no EnemyAI is found there.
            var m = source.GetComponentInParent<EnemyAI>();
            Dire("Monstres : son d'étourdissement vide pas demandé pour « "
                + (m != null ? (m.enemyType != null ? m.enemyType.enemyName : m.name) : source.name) + " »");
        }

        private static void JouerPoche(AudioSource source, AudioClip clip, float volume)
        {
            if (source == null) return;
            if (clip != null) { source.PlayOneShot(clip, volume); return; }
            var g = source.GetComponent<GrabbableObject>();
            Dire("Objets : son de poche vide pas demandé pour « "
                + (g != null && g.itemProperties != null ? g.itemProperties.itemName : source.name) + " »");
        }

        private static void Dire(string texte)
        {
            // Checking the count first stops any new text after 30. HashSet.Add returns false for
            // a text already logged, so repeats are dropped.
            if (_dits.Count >= 30 || !_dits.Add(texte)) return; // une fois par texte, 30 au plus
            Plugin.Log.LogInfo(texte + " (contenu du mod ; avant : « PlayOneShot was called with a null AudioClip »).");
        }
    }

}
