using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    // WesleysInteriorTools destroys its optional objective from a coroutine unconditionally; on a
    // client a spawned networked objective then fails with "Invalid Destroy". Only the destroy goes
    // through the wrapper, and only a client's spawned objective is kept; everything else is
    // destroyed as before.
    internal static class OptionalObjectiveDestroyFix
    {
        private static int _kept;

        internal static bool Apply(Harmony h)
        {
            Type tool = TypeIndex.Find("WesleysInteriorTools.Features.OptionalObjectivePrefab");
            if (tool == null) return false;
            // the coroutine's compiler-generated state machine
            Type enumerator = null;
            foreach (Type n in tool.GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public))
                if (n.Name.Contains("FindControllerCoroutine")) enumerator = n;
            MethodInfo m = enumerator != null ? AccessTools.Method(enumerator, "MoveNext") : null;
            if (m == null) return false;
            h.Patch(m, transpiler: new HarmonyMethod(typeof(OptionalObjectiveDestroyFix), nameof(Transpiler)));
            return true;
        }

        // every Object.Destroy call of the coroutine goes through SafeDestroy
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            // Only the one-argument Destroy overload is matched; timed Destroy calls are left as
            // they are.
            MethodInfo destroy = AccessTools.Method(typeof(UnityEngine.Object), nameof(UnityEngine.Object.Destroy), new[] { typeof(UnityEngine.Object) });
            MethodInfo ours = AccessTools.Method(typeof(OptionalObjectiveDestroyFix), nameof(SafeDestroy));
            int patched = 0;
            foreach (CodeInstruction ins in code)
            {
                // SafeDestroy has the same static (Object) → void shape, so swapping the operand
                // keeps the stack balanced.
                if (ins.Calls(destroy)) { ins.operand = ours; patched++; }
                yield return ins;
            }
            // Checked after the whole method has been yielded; with no match the coroutine runs
            // unchanged.
            if (patched == 0)
                Plugin.Log.LogWarning("WesleysInteriorTools : destruction de l'objectif introuvable dans sa coroutine (version différente ?) : rien changé.");
        }

        private static void SafeDestroy(UnityEngine.Object o)
        {
            // a client's spawned networked objective is left for the host to despawn
            GameObject go = o as GameObject;
            NetworkObject no = go != null ? go.GetComponent<NetworkObject>() : null;
            NetworkManager nm = NetworkManager.Singleton;
            // Non-networked or unspawned objects, the server, and offline play all get the normal
            // Destroy.
            if (no != null && no.IsSpawned && nm != null && nm.IsListening && !nm.IsServer)
            {
                _kept++;
                // Only the first five are logged, but every kept objective is counted.
                if (_kept <= 5)
                    Plugin.Log.LogInfo("WesleysInteriorTools : objectif « " + go.name + " » pas détruit chez ce joueur (objet réseau : sa disparition viendra de l'hôte ; avant : « Invalid Destroy »).");
                return;
            }
            // A component argument gives a null go, so it is always destroyed.
            UnityEngine.Object.Destroy(o);
        }
    }
}
