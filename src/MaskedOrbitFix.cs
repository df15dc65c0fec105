using System;
using System.Reflection;
using Unity.Netcode;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // CodeRebirth Xui: on the host, a Xui despawned without having been used disappears without effect.
    // LethalIntelligence Masked: an IndexOutOfRangeException from idleMode while the Masked has no AI nodes
    // is swallowed and reported now and then; with nodes the exception is kept.
    internal static class MaskedOrbitFix
    {
        private static FieldInfo _beenUsed;
        private static int _swallowed;
        private static float _nextReport;

        internal static bool ApplyXui(Harmony h)
        {
            var tXui = TypeIndex.Find("CodeRebirth.src.Content.Items.Xui");
            var despawn = tXui == null ? null : AccessTools.DeclaredMethod(tXui, "OnNetworkDespawn", Type.EmptyTypes);
            _beenUsed = tXui == null ? null : AccessTools.Field(tXui, "beenUsed");
            // The type check guarantees the bool cast in XuiDespawnPrefix.
            if (despawn == null || _beenUsed == null || _beenUsed.FieldType != typeof(bool)) return false;
            h.Patch(despawn, prefix: new HarmonyMethod(typeof(MaskedOrbitFix), nameof(XuiDespawnPrefix)));
            return true;
        }

        private static bool XuiDespawnPrefix(object __instance)
        {
            if (!Plugin.IsHost) return true; // clients keep the vanilla despawn
            bool used;
            // If the field cannot be read, the original despawn runs.
            try { used = (bool)_beenUsed.GetValue(__instance); }
            catch { return true; }
            if (used) return true;           // normal path
            var s = StartOfRound.Instance;
            // Logged only during a round, not in ship phase or while the ship leaves.
            if (s != null && !s.inShipPhase && !s.shipIsLeaving)
                Plugin.Log.LogInfo("CodeRebirth : un Xui retiré sans avoir été utilisé (remise à zéro ou nettoyage) disparaît sans effet (pas de Masked ni de réanimation).");
            // Returning false skips the original OnNetworkDespawn.
            return false; // the Xui goes away without its despawn effect
        }

        internal static bool ApplyLethalIntelligence(Harmony h)
        {
            var tMasked = TypeIndex.Find("LethalIntelligence.Patches.MaskedAIRevamp");
            var idleMode = tMasked == null ? null : AccessTools.Method(tMasked, "idleMode", Type.EmptyTypes);
            if (idleMode == null) return false;
            // A finalizer receives any exception from idleMode. Returning null from it suppresses
            // the exception.
            h.Patch(idleMode, finalizer: new HarmonyMethod(typeof(MaskedOrbitFix), nameof(IdleFinalizer)));
            return true;
        }

        private static Exception IdleFinalizer(Exception __exception, object __instance)
        {
            // No exception (null) and any other exception type are returned unchanged.
            if (!(__exception is IndexOutOfRangeException)) return __exception;
            // Zero node: this Masked has nothing to visit
            var comp = __instance as Component;
            // With no EnemyAI on the object, the Masked counts as having no nodes, and the
            // exception is swallowed.
            var ai = comp != null ? comp.GetComponent<EnemyAI>() : null;
            if (ai != null && ai.allAINodes != null && ai.allAINodes.Length > 0)
                return __exception; // with nodes, an index outside the list is a real error
            _swallowed++;
            // At most one report every 120 s of unscaled time. _nextReport starts at 0, so the
            // first one appears at once. The count keeps growing across reports.
            if (UnityEngine.Time.unscaledTime >= _nextReport)
            {
                _nextReport = UnityEngine.Time.unscaledTime + 120f;
                Plugin.Log.LogWarning("LethalIntelligence : Masked sans point de navigation (orbite ?), "
                    + _swallowed + " erreur(s) idleMode rattrapée(s) jusqu'ici.");
            }
            return null; // swallowed
        }
    }
}
