/*
 * Logs non-convex MeshColliders passed to Collider.ClosestPoint or Physics.ClosestPoint, once per
 * collider. Apply attaches a prefix to each of the two overloads that exists. Both prefixes hand
 * the collider to Check, which filters it, builds a short hierarchy path, looks for an enclosing
 * PlayerPhysicsRegion and picks the first stack frame outside Unity and this class as the caller.
 * Output stops after ten lines, errors included.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // Diagnostic : « point le plus proche » demandé sur une forme de collision non convexe,
    // que Unity refuse ; on note la forme, sa zone mobile éventuelle et l'appelant.
    internal static class ClosestPointDiagnostic
    {
        /// <summary>
        /// Instance IDs already reported; when Add returns false, a repeat of the same collider is
        /// skipped.
        /// </summary>
        private static readonly HashSet<int> Seen = new HashSet<int>();
        /// <summary>
        /// Shared cap for log lines and caught errors; Check returns once it reaches ten.
        /// </summary>
        private static int _lines;

        internal static bool Apply(Harmony h)
        {
            int n = 0;
            MethodInfo bound = AccessTools.Method(typeof(Collider), "ClosestPoint", new[] { typeof(Vector3) });
            if (bound != null) { h.Patch(bound, prefix: new HarmonyMethod(typeof(ClosestPointDiagnostic), "PrefixCollider")); n++; }
            MethodInfo phys = AccessTools.Method(typeof(Physics), "ClosestPoint",
                new[] { typeof(Vector3), typeof(Collider), typeof(Vector3), typeof(Quaternion) });
            if (phys != null) { h.Patch(phys, prefix: new HarmonyMethod(typeof(ClosestPointDiagnostic), "PrefixPhysics")); n++; }
            // True if at least one of the two overloads was patched.
            return n > 0;
        }

        /// <summary>
        /// Harmony matches parameters by name: __instance for the collider method, collider for the
        /// argument of the Physics overload.
        /// </summary>
        private static void PrefixCollider(Collider __instance)  { Check(__instance); }
        private static void PrefixPhysics(Collider collider)     { Check(collider); }

        private static void Check(Collider c)
        {
            if (_lines >= 10 || c == null) return;
            try
            {
                MeshCollider mc = c as MeshCollider;
                // Other collider types and convex meshes are ignored; an ID is recorded only for a
                // collider that qualifies.
                if (mc == null || mc.convex || !Seen.Add(mc.GetInstanceID())) return;
                _lines++;
                Transform t = mc.transform;
                string chemin = t.name;
                // Walks at most eight parents, so the path holds at most nine names, e.g. Root/A/B
                // for a two-parent chain.
                for (int i = 0; t.parent != null && i < 8; i++) { t = t.parent; chemin = t.name + "/" + chemin; }
                string region = "";
                // The type is looked up by name on each report; if it is not found, the region
                // text stays empty.
                Type pr = TypeIndex.Find("PlayerPhysicsRegion");
                Component parent = pr != null ? mc.GetComponentInParent(pr) : null;
                if (parent != null) region = " ; zone mobile « " + parent.gameObject.name + " »";

                string qui = "";
                foreach (string line in Environment.StackTrace.Split('\n'))
                {
                    string l = line.Trim();
                    // Skips lines that are not frames, plus frames of this class, Environment, the
                    // patched Unity methods and dynamic wrappers (DMD<); qui stays empty if no
                    // frame remains.
                    if (!l.StartsWith("at ", StringComparison.Ordinal) || l.Contains("ClosestPointDiagnostic")
                        || l.Contains("System.Environment") || l.Contains("UnityEngine.Collider")
                        || l.Contains("UnityEngine.Physics") || l.Contains("DMD<")) continue;
                    qui = l.Substring(3);
                    // Cuts at " (" to drop the parameter list; if that text is missing or at the
                    // start, everything after "at " is kept.
                    int sp = qui.IndexOf(" (", StringComparison.Ordinal);
                    if (sp <= 0) break;
                    qui = qui.Substring(0, sp);
                    break;
                }

                Plugin.Log.LogInfo("Diagnostic forme de collision : « " + chemin + " »"
                    + " (scène " + mc.gameObject.scene.name
                    + ", maillage " + (mc.sharedMesh != null ? mc.sharedMesh.name : "aucun")
                    + ", non convexe)" + region + " : point le plus proche demandé par " + qui
                    + " (Unity refuse : « Physics.ClosestPoint can only be used with … a convex MeshCollider »).");
            }
            catch (Exception e) { _lines++; Plugin.Log.LogWarning("ClosestPointDiagnostic : " + e.Message); }
        }
    }
}
