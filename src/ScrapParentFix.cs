using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    // Scrap rangé au démarrage (GrabbableObject.Start) sous un parent sans
    // NetworkObject : avec la synchro automatique de parent active, le
    // rattachement était refusé et l'objet restait hors du meuble. Les appels
    // à Transform.SetParent de Start passent par SafeSetParent.
    static class ScrapParentFix
    {
        /// <summary>
        /// Set by the transpiler, which Harmony runs inside Patch, so Apply can report whether any
        /// call was rewritten.
        /// </summary>
        static bool _replaced;

        internal static bool Apply(Harmony h)
        {
            System.Reflection.MethodInfo m = AccessTools.Method(
                typeof(GrabbableObject), "Start");
            if (m == null)
                return false;
            _replaced = false;
            h.Patch(m, transpiler: new HarmonyMethod(typeof(ScrapParentFix), "Transpiler"));
            return _replaced;
        }

        /// <summary>
        /// The instance call becomes a static call with the same stack: the Transform, the parent
        /// and the bool become self, parent and worldPositionStays.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            System.Reflection.MethodInfo setParent = AccessTools.Method(typeof(Transform),
                "SetParent", new System.Type[] { typeof(Transform), typeof(bool) });
            System.Reflection.MethodInfo safe = AccessTools.Method(typeof(ScrapParentFix), "SafeSetParent");
            foreach (CodeInstruction c in instructions)
            {
                if (setParent != null)
                {
                    System.Reflection.MethodInfo mi = c.operand as System.Reflection.MethodInfo;
                    // Only the two-argument overload matches; SetParent(Transform) is left
                    // untouched.
                    if (mi != null && IsSetParent(mi, setParent)
                        && (c.opcode == OpCodes.Callvirt || c.opcode == OpCodes.Call))
                    {
                        c.opcode = OpCodes.Call;
                        c.operand = safe;
                        _replaced = true;
                    }
                }
                yield return c;
            }
        }

        // Vrai pour Transform.SetParent(Transform, bool), même si la
        // référence de méthode n'est pas la même instance.
        static bool IsSetParent(System.Reflection.MethodInfo mi, System.Reflection.MethodInfo target)
        {
            // Falls back to comparing name, declaring type and parameters when the references
            // differ.
            if (mi == target)
                return true;
            if (mi.Name != "SetParent" || mi.DeclaringType != typeof(Transform))
                return false;
            System.Reflection.ParameterInfo[] ps = mi.GetParameters();
            return ps.Length == 2
                && ps[0].ParameterType == typeof(Transform)
                && ps[1].ParameterType == typeof(bool);
        }

        // Remplace SetParent dans GrabbableObject.Start. Parent sans
        // NetworkObject : rangement avec la synchro de parent coupée le temps
        // du déplacement. Parent réseau : le rattachement n'est fait que par
        // le serveur sur un objet apparu.
        static void SafeSetParent(Transform self, Transform parent, bool worldPositionStays)
        {
            try
            {
                NetworkObject no = self != null ? self.GetComponent<NetworkObject>() : null;
                NetworkManager nm = NetworkManager.Singleton;
                // Anything else goes straight to the plain SetParent below: sync already off,
                // Netcode not listening, or the parent unchanged.
                if (no != null && no.AutoObjectParentSync && nm != null
                    && nm.IsListening && self.parent != parent)
                {
                    if (parent != null && parent.GetComponent<NetworkObject>() == null)
                    {
                        string where = parent.name + (parent.root != null && parent.root != parent
                            ? " (dans " + parent.root.name + ")" : "");
                        no.AutoObjectParentSync = false; // true right back after the move
                        // The finally block restores sync even if SetParent throws.
                        try { self.SetParent(parent, worldPositionStays); }
                        finally { no.AutoObjectParentSync = true; }
                        // Count is checked before Add, which caps the log at 50 distinct places
                        // per session.
                        if (Logged.Count < 50 && Logged.Add(where))
                            Plugin.Log.LogInfo("Scrap : « " + self.name + " » rangé dans « " + where
                                + " » comme les objets du jeu (synchro du parent"
                                + " coupée le temps du rangement) ; avant : rattachement sauté,"
                                + " l'objet restait hors du meuble et pas"
                                + " au même endroit chez l'hôte et les joueurs.");
                        return;
                    }
                    // Parent réseau : seul le serveur rattache un objet apparu.
                    if (!nm.IsServer || !no.IsSpawned)
                        return;
                }
            }
            catch (System.Exception) { }
            self.SetParent(parent, worldPositionStays);
        }

        static readonly HashSet<string> Logged = new HashSet<string>();
    }
}
