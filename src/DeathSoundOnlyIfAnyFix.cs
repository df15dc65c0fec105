using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PeldaRex
{
    /// <summary>
    /// EnemyAI.KillEnemy joue le son de mort du monstre (dieSFX) par un appel direct à
    /// AudioSource.PlayOneShot, sans vérifier qu'il existe : un monstre sans son de
    /// mort donne l'erreur « PlayOneShot was called with a null AudioClip ».
    /// Ici l'appel passe par une méthode qui ne joue que si le son existe.
    /// </summary>
    static class DeathSoundOnlyIfAnyFix
    {
        static int _changed;

        internal static bool Apply(Harmony h)
        {
            var kill = AccessTools.Method(typeof(EnemyAI), "KillEnemy");
            if (kill == null) return false;
            _changed = 0;
            h.Patch(kill, transpiler: new HarmonyMethod(typeof(DeathSoundOnlyIfAnyFix), "Transpiler"));
            // Success only when exactly one call was replaced. With 0 or 2 matches, KillEnemy
            // keeps its original body and Apply returns false.
            return _changed == 1;
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = new List<CodeInstruction>(instructions);
            var replacement = AccessTools.Method(typeof(DeathSoundOnlyIfAnyFix), "PlayDeathSound");
            int count = 0;
            // Starts at 1 because the instruction before each call is inspected.
            for (int i = 1; i < list.Count; i++)
            {
                if (list[i].opcode != OpCodes.Callvirt && list[i].opcode != OpCodes.Call) continue;
                MethodInfo m = list[i].operand as MethodInfo;
                // Only a call whose clip argument is read straight from the dieSFX field matches.
                // Any other way of passing the clip is not touched.
                if (m == null || m.Name != "PlayOneShot" || m.DeclaringType != typeof(AudioSource)
                    || m.GetParameters().Length != 1
                    || list[i - 1].opcode != OpCodes.Ldfld
                    || !(list[i - 1].operand is System.Reflection.FieldInfo f) || f.Name != "dieSFX") continue;
                // The instance call's receiver and argument become PlayDeathSound's two
                // parameters, so the stack is unchanged. Labels and blocks are carried over so
                // jumps and exception regions still land here.
                list[i] = new CodeInstruction(OpCodes.Call, replacement) { labels = list[i].labels, blocks = list[i].blocks };
                count++;
            }
            _changed = count;
            if (count != 1)
            {
                Plugin.Log.LogWarning("Son de mort des monstres : appel pas trouvé (" + count + " endroit(s) au lieu de 1) ; inchangé.");
                return instructions;
            }
            return list;
        }

        public static void PlayDeathSound(AudioSource source, AudioClip clip)
        {
            if (clip != null) source.PlayOneShot(clip);
        }
    }
}
