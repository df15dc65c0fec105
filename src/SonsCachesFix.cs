using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // Les sons du Poltergeist (mod « Y4NGZPoltergeist ») pas encore chargés à son apparition ne partaient pas au bon moment. Correctif : dès que le Poltergeist apparaît, les sons que portent ses sources et ses champs sont chargés.
    internal static class PoltergeistSonsFix
    {
        /// <summary>
        /// Only the first Poltergeist spawn is logged.
        /// </summary>
        private static bool _dit;

        internal static bool Apply(Harmony h)
        {
            // absent si le Poltergeist n'est pas installé.
            if (TypeIndex.Find("Y4NGZPoltergeist.AI.PoltergeistAI") == null) return false;
            // Every enemy's Start is patched. The Poltergeist is picked out inside the postfix.
            h.Patch(
                original: AccessTools.Method(typeof(EnemyAI), nameof(EnemyAI.Start)),
                postfix: new HarmonyMethod(typeof(PoltergeistSonsFix), nameof(Apres)));
            return true;
        }

        private static void Apres(EnemyAI __instance)
        {
            try
            {
                // Matched by short type name, so any type called PoltergeistAI in any namespace
                // qualifies.
                if (__instance == null || __instance.GetType().Name != "PoltergeistAI") return;
                var sons = new HashSet<AudioClip>();
                // sons déclarés du Poltergeist : ses sources et ses champs de sons.
                BiodiversitySonsCachesFix.SonsDe(__instance.gameObject, sons);
                int charges = 0;
                // Unlike the bundle pass, preloadAudioData is not checked. An Unloaded,
                // non-streaming clip is enough.
                foreach (var clip in sons)
                    if (clip != null && clip.loadType != AudioClipLoadType.Streaming && clip.loadState == AudioDataLoadState.Unloaded && clip.LoadAudioData()) charges++;
                if (!_dit) { _dit = true; Plugin.Log.LogInfo($"Poltergeist (Y4NGZ) : à son apparition, {charges} son(s) pas encore chargé(s) l'ont été (sur {sons.Count}), pour que ses bruits de passage partent au bon moment (B-334)."); }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Poltergeist (Y4NGZ) : sons pas préchargés ({ex.Message})."); }
        }
    }

    // L'animation de balayage du majordome lance une source audio qui peut n'avoir aucun clip. Correctif : dans `SetSweepingAnimClientRpc`, la source n'est jouée que si elle a son clip — les bruits du balai sont portés par l'animation.
    internal static class ButlerSweepFix
    {
        private static bool _dit;

        internal static bool Apply(Harmony h)
        {
            var m = AccessTools.Method(typeof(ButlerEnemyAI), nameof(ButlerEnemyAI.SetSweepingAnimClientRpc));
            if (m == null) return false;
            h.Patch(m, transpiler: new HarmonyMethod(typeof(ButlerSweepFix), nameof(Transpiler)));
            return true;
        }

        /// <summary>
        /// Every call to the parameterless AudioSource.Play in this method goes to JouerSiSon. It
        /// becomes a plain Call because the target is static, and the source already on the stack
        /// becomes its argument.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var play = AccessTools.Method(typeof(AudioSource), nameof(AudioSource.Play), Type.EmptyTypes);
            var nous = AccessTools.Method(typeof(ButlerSweepFix), nameof(JouerSiSon));
            foreach (var i in instructions)
            {
                // Only Play() matches. Overloads such as a delayed Play keep their original call.
                if ((i.opcode == System.Reflection.Emit.OpCodes.Callvirt || i.opcode == System.Reflection.Emit.OpCodes.Call)
                    && Equals(i.operand, play)) { i.opcode = System.Reflection.Emit.OpCodes.Call; i.operand = nous; }
                yield return i;
            }
        }

        private static void JouerSiSon(AudioSource a)
        {
            if (a == null) return;
            // A source with no clip is not started. This is logged once per session.
            if (a.clip != null) { a.Play(); return; }
            if (!_dit) { _dit = true; Plugin.Log.LogInfo($"Butler : sa source « {a.name} » n'a pas de son (jeu de base) : pas lancée ; les bruits de balai viennent de l'animation."); }
        }
    }
}
