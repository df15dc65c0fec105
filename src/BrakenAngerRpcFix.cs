/*
 * Finds a type by name and, when it has a CheckAnger method and FlowermanAI still declares
 * EnterAngerModeServerRpc(float), rewrites CheckAnger's IL so every call to that RPC goes through
 * Colere instead. Apply reports success only if the transpiler, which Harmony runs inside Patch,
 * actually replaced at least one call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex;

internal static class BrakenAngerRpcFix
{
    /// <summary>
    /// Counts rewritten call sites. It is never reset, so Apply's return value reflects every
    /// replacement made so far.
    /// </summary>
    static int _remplaces;

    internal static bool Apply(Harmony h)
    {
        Type t = TypeIndex.Find("DiversityRemastered.Monsters.BrakenRevamp");
        var check = t != null ? AccessTools.Method(t, "CheckAnger") : null;
        // If either method is missing, nothing is patched and Apply returns false.
        if (check == null || AccessTools.Method(typeof(FlowermanAI), nameof(FlowermanAI.EnterAngerModeServerRpc), new[] { typeof(float) }) == null) return false;
        h.Patch(check, transpiler: new HarmonyMethod(typeof(BrakenAngerRpcFix), nameof(Transpiler)));
        return _remplaces > 0;
    }

    /// <summary>L'appel à EnterAngerModeServerRpc dans CheckAnger devient BrakenAngerRpcFix.Colere(this, temps) : seul le propriétaire du Bracken, s'il n'est pas le serveur, envoie encore le RPC.</summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var aide = AccessTools.Method(typeof(BrakenAngerRpcFix), nameof(Colere));
        foreach (var i in instructions)
        {
            // Both call and callvirt are matched, by name and by any FlowermanAI subtype as
            // declaring type, so an override declared further down still counts. The static
            // Colere(FlowermanAI, float) takes the instance and the float already on the stack, so
            // no other instruction changes.
            if ((i.opcode == OpCodes.Callvirt || i.opcode == OpCodes.Call) && i.operand is MethodInfo m && m.Name == nameof(FlowermanAI.EnterAngerModeServerRpc) && typeof(FlowermanAI).IsAssignableFrom(m.DeclaringType))
            {
                _remplaces++;
                // Labels are moved so branches that targeted the old call land on the replacement.
                yield return new CodeInstruction(OpCodes.Call, aide).MoveLabelsFrom(i);
                continue;
            }
            yield return i;
        }
    }

    static void Colere(FlowermanAI b, float temps)
    {
        // Sends nothing for a null instance, on the server, or on a peer that isn't the owner.
        if (b == null || b.IsServer || !b.IsOwner) return;
        b.EnterAngerModeServerRpc(temps);
    }
}
