/*
 * Patches AudioReverbTrigger.ChangeAudioReverbForPlayer and routes every parameterless
 * AudioSource.Play call through Jouer. Jouer plays a source only when it is active and enabled,
 * and otherwise logs the source's name once. Apply returns true only if a call was found.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex;

internal static class ReverbAudioDisabledFix
{
    static readonly HashSet<string> _dits = new HashSet<string>();
    static int _remplaces;

    internal static bool Apply(Harmony h)
    {
        var me = AccessTools.Method(typeof(AudioReverbTrigger), nameof(AudioReverbTrigger.ChangeAudioReverbForPlayer));
        if (me == null) return false;
        h.Patch(me, transpiler: new HarmonyMethod(typeof(ReverbAudioDisabledFix), nameof(Transpiler)));
        return _remplaces > 0;
    }

    /// <summary>source.Play() devient ReverbAudioDisabledFix.Jouer(source) : une source éteinte n'est pas relancée (au lieu de « Can not play a disabled audio source ») et on le note une fois par son.</summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        // Only the parameterless overload matches, so Play(ulong) and other overloads are left as
        // they are.
        var play = AccessTools.Method(typeof(AudioSource), nameof(AudioSource.Play), Type.EmptyTypes);
        var aide = AccessTools.Method(typeof(ReverbAudioDisabledFix), nameof(Jouer));
        foreach (var i in instructions)
        {
            if ((i.opcode == OpCodes.Callvirt || i.opcode == OpCodes.Call) && i.operand is MethodInfo m && m == play)
            {
                _remplaces++;
                // Labels and exception blocks move to the replacement, so branches and try/catch
                // boundaries that began at the call stay attached.
                yield return new CodeInstruction(OpCodes.Call, aide).MoveLabelsFrom(i).MoveBlocksFrom(i);
                continue;
            }
            yield return i;
        }
    }

    static void Jouer(AudioSource a)
    {
        if (a == null) return;
        // isActiveAndEnabled needs both the component enabled and its GameObject active in the
        // hierarchy.
        if (a.isActiveAndEnabled) { a.Play(); return; }
        // The parent prefix separates same-named sources, as in "Room/Hum" versus "Hall/Hum".
        string nom = a.transform.parent != null ? a.transform.parent.name + "/" + a.name : a.name;
        // Once 20 names are stored, Add is no longer called. A name already present makes Add
        // return false, so it is not logged again.
        if (_dits.Count < 20 && _dits.Add(nom)) Plugin.Log.LogInfo($"Zones d'écho : son « {nom} » pas relancé (source éteinte à l'entrée dans la zone ; avant : « Can not play a disabled audio source »).");
    }
}
