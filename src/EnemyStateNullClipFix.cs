using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex;

/// <summary>
/// Un monstre dont l'état courant n'a pas de son joue <see cref="AudioSource.PlayOneShot(AudioClip)"/> avec un clip vide, et Unity écrit une erreur à chaque appel.
///
/// On remplace, dans <see cref="EnemyAI.PlayAudioOfCurrentState"/>, chacun des appels vers cette surcharge par un aiguillon : un clip non vide joue, un clip vide ne joue pas et est signalé une fois au journal (20 au plus).
/// </summary>
internal static class EnemyStateNullClipFix
{
    private static int _remplaces;

    internal static bool Apply(Harmony h)
    {
        var cible = AccessTools.Method(typeof(EnemyAI), "PlayAudioOfCurrentState");
        if (cible == null)
            return false;
        h.Patch(cible, transpiler: new HarmonyMethod(typeof(EnemyStateNullClipFix), nameof(Transpiler)));
        // Harmony runs the transpiler inside Patch, so the counter is already set here. Apply
        // reports success only if at least one PlayOneShot call was actually replaced.
        return _remplaces > 0;
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var unShot = AccessTools.Method(typeof(AudioSource), nameof(AudioSource.PlayOneShot), new[] { typeof(AudioClip) });
        var aide = AccessTools.Method(typeof(EnemyStateNullClipFix), nameof(Jouer));
        foreach (var instruction in instructions)
        {
            if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call)
                && instruction.operand is MethodInfo methode && methode == unShot)
            {
                _remplaces++;
                // The static helper takes (source, clip), which is exactly what the instance call
                // consumed, so the stack stays balanced. Labels and exception blocks move to the
                // new call so that branches into the old call land on it.
                yield return new CodeInstruction(OpCodes.Call, aide)
                    .MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                continue;
            }
            yield return instruction;
        }
    }

    // Mêmes arguments que l'appel remplacé (source, clip) : la pile ne bouge pas.
    private static void Jouer(AudioSource source, AudioClip clip)
    {
        // A null source plays nothing and logs nothing.
        if (source == null)
            return;
        if (clip != null)
        {
            source.PlayOneShot(clip);
            return;
        }
        var proprietaire = source.GetComponentInParent<EnemyAI>();
        string partie = proprietaire != null
            ? (proprietaire.enemyType != null ? proprietaire.enemyType.enemyName : proprietaire.name) + " (état « " + (proprietaire.currentBehaviourState != null ? proprietaire.currentBehaviourState.name : "?") + " », " + source.name + ")"
            : source.name;
        // The count is checked before Add, so at most 20 distinct descriptions are logged. A
        // description already logged is never logged again.
        if (_dits.Count < 20 && _dits.Add(partie))
            Plugin.Log.LogInfo($"Monstres : son d'état vide pas demandé pour « {partie} » (contenu du mod ; avant : « PlayOneShot was called with a null AudioClip »).");
    }

    private static readonly HashSet<string> _dits = new HashSet<string>();
}
