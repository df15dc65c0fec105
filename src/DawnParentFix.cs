/*
 * Patches helper methods nested in two types that are found by name, namely those whose names
 * contain "<OnPlaceableShipObjectAwake>" or "<LoadSavedUnlockables>". A transpiler redirects each
 * call to NetworkObject.TrySetParent(NetworkObject, bool) in them to SafeTrySetParent. For objects
 * with AutoObjectParentSync off, SafeTrySetParent reports success without network parenting and
 * logs each object name once; for all others it forwards to the real call.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Unity.Netcode;

namespace PeldaRex
{
    /// DawnLib 2.9.2 : « Dawn — parenting of object … failed » dans
    /// Dawn.Internal.SaveDataPatch.<OnPlaceableShipObjectAwake> (et dans
    /// <LoadSavedUnlockables>, même cause) quand un objet DAWN suit le vaisseau SANS réseau
    /// (AutoObjectParentSync = false). Le vaisseau ne se déplace jamais, l'attache locale suffit :
    /// l'alerte est supprimée (le rattachement réseau d'origine est conservé pour tous les autres objets).
    internal static class DawnParentFix
    {
        /// <summary>
        /// Object names already announced. Objects sharing a name are logged once, and the set is
        /// never cleared.
        /// </summary>
        private static readonly HashSet<string> _said = new HashSet<string>();

        internal static bool Apply(Harmony h)
        {
            int n = 0;
            string[][] targets =
            {
                new[] { "Dawn.Internal.SaveDataPatch", "OnPlaceableShipObjectAwake" },
                new[] { "Dawn.Internal.UnlockableSaveDataHandler", "LoadSavedUnlockables" }
            };
            foreach (var t in targets)
            {
                var parent = TypeIndex.Find(t[0]);
                if (parent == null)
                    continue;
                foreach (var nested in parent.GetNestedTypes(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                {
                    foreach (var m in nested.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        // This is a substring test, so every nested method carrying the bracketed
                        // name is patched, however many there are.
                        if (!m.Name.Contains("<" + t[1] + ">"))
                            continue;
                        h.Patch(m, transpiler: new HarmonyMethod(typeof(DawnParentFix), nameof(Transpiler)));
                        n++;
                    }
                }
            }
            // Returns false only when no matching method was found in either type.
            return n > 0;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var trySet = AccessTools.Method(typeof(NetworkObject), nameof(NetworkObject.TrySetParent),
                new[] { typeof(NetworkObject), typeof(bool) });
            var ours = AccessTools.Method(typeof(DawnParentFix), nameof(SafeTrySetParent));
            foreach (var c in code)
            {
                // Calls matches call or callvirt to this exact overload. Rewriting the same
                // instruction object keeps its labels and exception blocks. The stack already
                // holds the instance, parent and flag in the order SafeTrySetParent takes them,
                // and its bool result matches.
                if (c.Calls(trySet))
                {
                    c.opcode = System.Reflection.Emit.OpCodes.Call;
                    c.operand = ours;
                }
                yield return c;
            }
        }

        /// <summary>
        /// A null self yields false instead of an exception.
        /// </summary>
        private static bool SafeTrySetParent(NetworkObject self, NetworkObject parent, bool worldPositionStays)
        {
            if (self != null && !self.AutoObjectParentSync)
            {
                // The ship never moves : the local attachment is all this needs.
                if (_said.Add(self.name))
                {
                    Plugin.Log.LogInfo("DawnLib : « " + self.name + " » suit le vaisseau comme les meubles du jeu de base " +
                        "(son modèle refuse le rattachement réseau : AutoObjectParentSync = false) ; " +
                        "avant : « Parenting of object … failed »." );
                }
                // True makes the caller treat the parenting as done, so its failure path and
                // warning are skipped, and no network parent is set.
                return true;
            }
            // Every other object gets the original call and its real result.
            return self != null && self.TrySetParent(parent, worldPositionStays);
        }
    }
}
