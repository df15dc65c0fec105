/*
 * Patches a camera-placement type, found by name, so that after its PrepareFloor runs for a tile,
 * a room whose floor-point list is still empty gets points taken from the AINode-tagged objects
 * under that tile. Apply resolves PrepareFloor, the TryFloor helper, the static ByTile dictionary
 * and the nested Room's Floor field by reflection, and installs the postfix only when all four are
 * found. For each sampled node, the postfix drops the node onto the surface below it, passes that
 * point to TryFloor, and adds the point TryFloor hands back whenever TryFloor accepts it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // LethalCCTV : quand le plan de CameraPlacementSafety ne trouve aucun sol dans une pièce, on lui propose
    // les nœuds de passage de la pièce (ramenés au sol sous eux), chacun validé par TryFloor.
    internal static class CctvFloorSeedFix
    {
        // Nombre maximal de points de sol dans le plan d'une pièce.
        const int MaxPoints = 192;

        /// <summary>
        /// The ByTile dictionary instance is read once in Apply and never read again, so the
        /// postfix sees later entries only because they land in this same object.
        /// </summary>
        static IDictionary _byTile;
        static System.Reflection.MethodInfo _tryFloor;
        static System.Reflection.FieldInfo _floor;

        internal static bool Apply(Harmony h)
        {
            var t = TypeIndex.Find("Y4NGZCompany.Facility.Cameras.Placement.CameraPlacementSafety");
            if (t == null) return false;
            var target = AccessTools.Method(t, "PrepareFloor");
            _tryFloor = AccessTools.Method(t, "TryFloor");
            var byTile = AccessTools.Field(t, "ByTile");
            var room = AccessTools.Inner(t, "Room");
            _floor = room != null ? AccessTools.Field(room, "Floor") : null;
            // Any missing member stops Apply before patching, so Postfix never runs with a null
            // reflection handle.
            if (target == null || _tryFloor == null || byTile == null || _floor == null) return false;
            _byTile = byTile.GetValue(null) as IDictionary;
            if (_byTile == null) return false;
            h.Patch(target, postfix: new HarmonyMethod(typeof(CctvFloorSeedFix), nameof(Postfix)));
            return true;
        }

        static void Postfix(object tile)
        {
            try
            {
                var comp = tile as Component;
                if (comp == null || !_byTile.Contains(tile)) return;
                var room = _byTile[tile];
                var floor = _floor.GetValue(room) as List<Vector3>;
                // A null here means the field does not hold a List<Vector3>. A non-empty list
                // means the original code already found floor, so nothing is added.
                if (floor == null || floor.Count > 0) return;
                // Les nœuds de passage placés dans la pièce.
                var nodes = new List<Vector3>();
                foreach (var node in GameObject.FindGameObjectsWithTag("AINode"))
                {
                    // Every AINode in the scene is scanned, and only those inside this tile's
                    // hierarchy are kept.
                    if (node != null && node.transform.IsChildOf(comp.transform))
                        nodes.Add(node.transform.position);
                }
                if (nodes.Count == 0) return;
                // Un nœud sur « step » : les points restent répartis sur toute la liste.
                int step = Mathf.Max(1, Mathf.CeilToInt(nodes.Count / (float)MaxPoints));
                var args = new object[3];
                // The step spreads tries across the whole list. For example, 400 nodes give step =
                // ceil(400/192) = 3, so indices 0, 3, …, 399 are visited, at most 134 tries; 100
                // nodes give step 1. The loop also stops once the floor list reaches MaxPoints.
                for (int i = 0; i < nodes.Count && floor.Count < MaxPoints; i += step)
                {
                    var node = nodes[i];
                    RaycastHit hit;
                    // The ray is cast 3 m down from half a metre above the node and ignores
                    // triggers. On a miss, the raw node position goes to TryFloor. Without a round
                    // instance, the mask is ~0, which means every layer.
                    if (Physics.Raycast(node + Vector3.up * 0.5f, Vector3.down, out hit, 3f,
                        StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0,
                        QueryTriggerInteraction.Ignore))
                        node = hit.point;
                    // The argument array is reused, so the third slot is reset before each call.
                    // After Invoke, that slot is read back as a Vector3, so it acts as TryFloor's
                    // output.
                    args[0] = room; args[1] = node; args[2] = null;
                    if ((bool)_tryFloor.Invoke(null, args))
                        floor.Add((Vector3)args[2]);
                }
                Plugin.Log.LogInfo("LethalCCTV : pièce « " + comp.name + " » sans sol trouvé depuis ses portes ; "
                    + floor.Count + " point(s) de sol pris sous ses " + nodes.Count + " points de passage.");
            }
            catch (Exception x) { Plugin.Log.LogWarning("LethalCCTV : ajout du sol des points de passage impossible : " + x.Message); }
        }
    }
}
