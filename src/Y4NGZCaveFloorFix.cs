using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace PeldaRex
{
    // Le placement d'intérieur du mod « Y4NGZCompany » refusait les emplacements posés sur un sol réel plus haut ou plus bas que le sol déclaré de leur tuile (« floor-contact-fail »). Correctif en deux temps. 1) À l'ajout d'un emplacement, s'il y a sous lui un sol réel praticable (assez plat, sur le navmesh) entre 0,3 et 2,5 m du sol déclaré, l'emplacement et son point d'interaction y sont reposés. 2) Pendant la validation, ce qui est plus haut que le plancher dominant (de moins de 2,5 m) est accepté si le sol y est praticable ; le reste reste refusé.
    internal static class Y4NGZCaveFloorFix
    {
        /// <summary>
        /// Both fields are per thread, so a validation running on another thread does not see this
        /// flag or position.
        /// </summary>
        [ThreadStatic]
        private static bool _dansValidation;
        [ThreadStatic]
        private static Vector3 _position;
        private static int _reposes;
        private static int _acceptes;
        private static bool _dit1;
        private static bool _dit2;
        // TryResolve du mod : le sol déclaré de la tuile.
        private static MethodInfo _tryResolve;

        internal static bool Apply(Harmony h)
        {
            var service = TypeIndex.Find("Y4NGZCompany.Facility.Interior.Placement.InteriorPlacementService");
            var validator = TypeIndex.Find("Y4NGZCompany.Facility.Interior.Placement.PlacementValidator");
            var planType = TypeIndex.Find("Y4NGZCompany.Facility.Interior.Placement.TileFloorPlane");
            if (service == null || validator == null || planType == null) return false;
            var ajouter = AccessTools.Method(service, "TryAddCandidate");
            var valider = AccessTools.Method(validator, "ValidateCheap");
            var appui = AccessTools.Method(validator, "HasStableFloorSupport");
            _tryResolve = AccessTools.Method(planType, "TryResolve");
            if (ajouter == null || valider == null || appui == null || _tryResolve == null) return false;
            // The prefix binds by parameter name: TryAddCandidate must have tile, position and
            // interactionPoint, and the last two are adjusted in place. ValidateCheap and
            // HasStableFloorSupport each get the prefix, transpiler and finalizer.
            h.Patch(ajouter, prefix: new HarmonyMethod(typeof(Y4NGZCaveFloorFix), nameof(AvantAjout)));
            // contexte : le Finalizer retombe le drapeau même si le contrôle lève une exception.
            foreach (var m in new[] { valider, appui })
                h.Patch(m, prefix: new HarmonyMethod(typeof(Y4NGZCaveFloorFix), nameof(AvantValidation)),
                        transpiler: new HarmonyMethod(typeof(Y4NGZCaveFloorFix), nameof(Transpiler)),
                        finalizer: new HarmonyMethod(typeof(Y4NGZCaveFloorFix), nameof(ApresValidation)));
            return true;
        }

        private static bool SolPraticable(Vector3 p)
        {
            NavMeshHit hit;
            // Needs navmesh within 0.6 m and no more than 0.25 m above or below the point. A ledge
            // with navmesh only further below fails.
            return NavMesh.SamplePosition(p, out hit, 0.6f, NavMesh.AllAreas) && Mathf.Abs(hit.position.y - p.y) < 0.25f;
        }

        private static void AvantAjout(object tile, ref Vector3 position, ref Vector3 interactionPoint)
        {
            try
            {
                // TryResolve is called as a static method. Its second argument comes back through
                // args[1] after Invoke.
                var args = new object[] { tile, 0f };
                if (!(bool)_tryResolve.Invoke(null, args)) return;
                float sol = (float)args[1];
                // masque du jeu pour le lancer de rayon : l'environnement (sols, salles).
                int masque = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
                RaycastHit hit;
                // Starts 2.5 m above the higher of position and declared floor and goes 6 m down.
                // Example: both at 10 gives a cast from 12.5 to 6.5.
                if (!Physics.Raycast(new Vector3(position.x, Mathf.Max(position.y, sol) + 2.5f, position.z), Vector3.down, out hit, 6f, masque, QueryTriggerInteraction.Ignore)) return;
                float ecart = hit.point.y - sol;
                // Only gaps of more than 0.3 m and up to 2.5 m, up or down, move the spot.
                // Example: hit at 11.2 over a floor at 10 gives +1.2.
                if (Mathf.Abs(ecart) <= 0.3f || Mathf.Abs(ecart) > 2.5f) return;
                // A dot product above 0.45 means a slope under about 63 degrees.
                if (Vector3.Dot(hit.normal, Vector3.up) <= 0.45f || !SolPraticable(hit.point)) return;
                // Both points move by the same amount, so their vertical offset is kept.
                position.y += ecart;
                interactionPoint.y += ecart;
                _reposes++;
                if (!_dit1) { _dit1 = true; Plugin.Log.LogInfo($"Grottes (Y4NGZ) : emplacement reposé sur le sol réel ({ecart.ToString("+0.00;-0.00")} m par rapport au centre de la pièce), au lieu d'être refusé (« floor-contact-fail », B-323)."); }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Grottes (Y4NGZ) : emplacement pas reposé ({ex.Message})."); }
        }

        // --- Contexte de la validation -------------------------------------
        private static void AvantValidation(Vector3 position) { _dansValidation = true; _position = position; }
        /// <summary>
        /// The exception is returned unchanged, so it still propagates. The flag is cleared either
        /// way.
        /// </summary>
        private static Exception ApresValidation(Exception __exception) { _dansValidation = false; return __exception; }

        // Le test « plus haut que le plancher dominant » de ces deux contrôles : tout appel de IsAboveFloorPlane(hitY, dominantFloorY, tolerance)…
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var math = TypeIndex.Find("Y4NGZCompany.Facility.Interior.Placement.TileFloorPlaneMath");
            var orig = math == null ? null : AccessTools.Method(math, "IsAboveFloorPlane");
            var nous = AccessTools.Method(typeof(Y4NGZCaveFloorFix), nameof(PlusHautQueLeSol));
            int n = 0;
            foreach (var i in instructions)
            {
                // Only direct static calls match. The replacement has the same signature, so the
                // stack is unchanged.
                if (orig != null && i.opcode == System.Reflection.Emit.OpCodes.Call && Equals(i.operand, orig)) { i.operand = nous; n++; }
                yield return i;
            }
            // The transpiler runs once per patched method, so each method with no match warns
            // separately.
            if (n == 0) Plugin.Log.LogWarning("Grottes (Y4NGZ) : contrôle « plus haut que le sol de la pièce » introuvable, rien changé (B-323).");
        }

        // …→ PlusHautQueLeSol (mêmes paramètres) : pendant la validation, ce qui dépasse de moins de 2,5 m est accepté si le sol y est praticable.
        private static bool PlusHautQueLeSol(float hitY, float dominantFloorY, float tolerance)
        {
            // Outside validation, the result is simply whether the hit exceeds the tolerance.
            bool dehors = hitY - dominantFloorY > tolerance;
            // Only an "above" result during validation can be overturned.
            if (!dehors || !_dansValidation) return dehors;
            // Example: dominant floor 5.0, tolerance 0.2. A hit at 6.8 (1.8 over) passes if the
            // floor is walkable at the stored x/z. A hit at 7.6 (2.6 over) stays refused.
            if (hitY - dominantFloorY > 2.5f || !SolPraticable(new Vector3(_position.x, hitY, _position.z))) return true;
            _acceptes++;
            if (!_dit2) { _dit2 = true; Plugin.Log.LogInfo($"Grottes (Y4NGZ) : sol plus haut que le centre de la pièce accepté car praticable (roche, pas un meuble ; B-323)."); }
            return false;
        }
    }
}
