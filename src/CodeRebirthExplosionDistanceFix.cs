using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // `CRUtilities.CreateExplosion` de CodeRebirth mesure la distance aux colliders touchés par `Collider.ClosestPoint`, qu'Unity refuse sur un mesh non convexe. Correctif : dans cette méthode seulement, les formes simples (boîte, sphère, capsule, mesh convexe) gardent la mesure exacte ; les autres sont mesurées par `ClosestPointOnBounds`, sur leur boîte englobante.
    internal static class CodeRebirthExplosionDistanceFix
    {
        private static bool _dit;

        internal static bool Apply(Harmony h)
        {
            Type? util = TypeIndex.Find("CodeRebirth.src.MiscScripts.CRUtilities");
            MethodInfo? explosion = util == null ? null : AccessTools.Method(util, "CreateExplosion");
            if (explosion == null) return false;
            h.Patch(explosion, transpiler: new HarmonyMethod(typeof(CodeRebirthExplosionDistanceFix), nameof(Transpiler)));
            return true;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Only the ClosestPoint(Vector3) overload is matched.
            var orig = AccessTools.Method(typeof(Collider), nameof(Collider.ClosestPoint), new[] { typeof(Vector3) });
            var nous = AccessTools.Method(typeof(CodeRebirthExplosionDistanceFix), nameof(PointLePlusProche));
            int n = 0;
            foreach (var i in instructions)
            {
                // Callvirt becomes Call because the replacement is static. The collider already on
                // the stack becomes its first argument.
                if ((i.opcode == System.Reflection.Emit.OpCodes.Callvirt || i.opcode == System.Reflection.Emit.OpCodes.Call) && Equals(i.operand, orig))
                { i.opcode = System.Reflection.Emit.OpCodes.Call; i.operand = nous; n++; }
                yield return i;
            }
            // Warns when CreateExplosion no longer contains this call.
            if (n == 0) Plugin.Log.LogWarning("Explosions (CodeRebirth) : mesure de distance introuvable, rien changé (B-251).");
        }

        // Formes simples (et meshes convexes) : mesure exacte ; autres : point le plus proche de la boîte englobante.
        private static Vector3 PointLePlusProche(Collider c, Vector3 p)
        {
            var mesh = c as MeshCollider;
            // Boxes, spheres, capsules and convex meshes keep the exact point. Terrain, wheel and
            // non-convex mesh colliders fall through to the bounds.
            if (c is BoxCollider || c is SphereCollider || c is CapsuleCollider || (mesh != null && mesh.convex)) return c.ClosestPoint(p);
            if (!_dit) { _dit = true; Plugin.Log.LogInfo($"Explosions (CodeRebirth) : distance à « {c.name} » (forme {c.GetType().Name}{(mesh != null ? " non convexe" : "")}) mesurée sur sa boîte englobante, au lieu du calcul refusé par Unity (B-251)."); }
            // For a point inside the bounding box this returns the point itself, so the measured
            // distance is 0 and can be shorter than the real one.
            return c.ClosestPointOnBounds(p);
        }
    }
}
