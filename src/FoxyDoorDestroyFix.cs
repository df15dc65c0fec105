/*
 * Locates TurnOffC on a type found by name and patches the MoveNext of the enumerator it returns,
 * where the method's body runs. Every Object.Destroy(Object, float) call there is redirected to
 * Detruire. On a non-server peer, Detruire skips spawned network objects; everything else is
 * destroyed with the same delay.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex;

internal static class FoxyDoorDestroyFix
{
    static int _remplaces;
    /// <summary>
    /// Makes the informational line appear only once per session, at the first skipped destroy.
    /// </summary>
    static bool _dit;

    internal static bool Apply(Harmony h)
    {
        Type t = TypeIndex.Find("NightmareFoxyLC.FoxyAi");
        var meth = t != null ? AccessTools.Method(t, "TurnOffC") : null;
        // EnumeratorMoveNext yields null when TurnOffC is not an iterator method, which ends Apply
        // with false.
        var m = meth != null ? AccessTools.EnumeratorMoveNext(meth) : null;
        if (m == null) return false;
        h.Patch(m, transpiler: new HarmonyMethod(typeof(FoxyDoorDestroyFix), nameof(Transpiler)));
        return _remplaces > 0;
    }

    /// <summary>Object.Destroy(porte, délai) devient FoxyDoorDestroyFix.Detruire : un objet réseau déjà apparu ne peut être détruit que par le serveur, un client le laisse donc à l'hôte ; tout le reste est détruit comme avant.</summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var destroy = AccessTools.Method(typeof(UnityEngine.Object), nameof(UnityEngine.Object.Destroy), new[] { typeof(UnityEngine.Object), typeof(float) });
        var nous = AccessTools.Method(typeof(FoxyDoorDestroyFix), nameof(Detruire));
        foreach (var i in instructions)
        {
            // Only the operand changes: Detruire is static with the same (Object, float)
            // signature, so the stack and any labels on the instruction stay valid.
            if (i.Calls(destroy)) { i.operand = nous; _remplaces++; }
            yield return i;
        }
    }

    static void Detruire(UnityEngine.Object o, float delai)
    {
        var obj = o as UnityEngine.GameObject;
        var net = obj != null ? obj.GetComponent<NetworkObject>() : null;
        var nm = NetworkManager.Singleton;
        // All four conditions must hold. A component passed instead of a GameObject, an unspawned
        // object, no NetworkManager, or running as server all fall through to the ordinary
        // Destroy.
        if (net != null && net.IsSpawned && nm != null && !nm.IsServer)
        {
            if (!_dit) { _dit = true; Plugin.Log.LogInfo($"NightmareFoxy : porte enfoncée « {obj.name} » laissée à l'hôte, qui la retire chez tout le monde (destruction refusée chez un joueur)."); }
            return;
        }
        UnityEngine.Object.Destroy(o, delai);
    }
}
