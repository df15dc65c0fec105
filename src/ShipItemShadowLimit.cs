/*
 * Turns off shadow casting on the renderers of items lying in the ship once there are more than
 * Threshold of them, and turns it back on once the count falls under Threshold - 10. Apply hooks
 * Recount after every drop into the ship and Taken after every pickup. Both hooks share Saved,
 * which maps each renderer turned off to its former mode, and _off, the current state. While _off
 * holds, every recount also cuts newly dropped items, so an item picked up and dropped again loses
 * its shadows again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeldaRex
{
    // Images par seconde : au-delà de Threshold objets posés dans le vaisseau, ces objets ne
    // projettent plus d'ombres. Le compte est refait chaque fois qu'un objet est posé
    // (PlayerControllerB.SetItemInElevator). Les ombres reviennent pour tous quand le compte passe
    // sous Threshold - 10, et pour un objet dès qu'il est ramassé (GrabbableObject.GrabItem).
    internal static class ShipItemShadowLimit
    {
        // Set by Plugin from [Lot10] ShipItemShadowThreshold; applied only above 0.
        internal static int Threshold = 150;

        // Each renderer switched off, with the mode it had.
        private static readonly Dictionary<Renderer, ShadowCastingMode> Saved = new Dictionary<Renderer, ShadowCastingMode>();
        /// <summary>
        /// True from the recount that passes Threshold until the one that falls under Threshold -
        /// 10; the 10-item gap stops a count hovering near the limit from toggling on every drop.
        /// </summary>
        private static bool _off;

        internal static bool Apply(Harmony h)
        {
            MethodInfo drop = AccessTools.Method(typeof(PlayerControllerB), "SetItemInElevator", new[] { typeof(bool), typeof(bool), typeof(GrabbableObject) });
            MethodInfo grab = AccessTools.Method(typeof(GrabbableObject), "GrabItem", Type.EmptyTypes);
            // If either game method is missing, nothing is patched and the caller gets false, so
            // neither hook is ever installed without the other.
            if (drop == null || grab == null)
            {
                return false;
            }
            h.Patch(drop, postfix: new HarmonyMethod(typeof(ShipItemShadowLimit), nameof(Recount)));
            h.Patch(grab, postfix: new HarmonyMethod(typeof(ShipItemShadowLimit), nameof(Taken)));
            return true;
        }

        private static void Recount()
        {
            // Errors are caught and logged so that a failure here never propagates out of the
            // patched SetItemInElevator.
            try
            {
                var placed = new List<GrabbableObject>();
                foreach (GrabbableObject g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
                {
                    // Only items lying loose in the ship count; held and pocketed ones are
                    // skipped.
                    if (g != null && g.isInShipRoom && !g.isHeld && !g.isPocketed)
                    {
                        placed.Add(g);
                    }
                }
                // With Threshold 150, a count of 151 cuts shadows, counts from 140 to 150 change
                // nothing, and 139 restores them; a switch to off falls through to the cutting
                // below in the same call.
                if (!_off && placed.Count > Threshold)
                {
                    _off = true;
                    Plugin.Log.LogInfo("Vaisseau : " + placed.Count + " objets posés (plus de " + Threshold + ") : leurs ombres sont coupées.");
                }
                else if (_off && placed.Count < Threshold - 10)
                {
                    _off = false;
                    RestoreAll();
                    Plugin.Log.LogInfo("Vaisseau : " + placed.Count + " objets posés (moins de " + (Threshold - 10) + ") : ombres remises.");
                    return;
                }
                // Runs on every recount while off, so items dropped after the first cut are
                // covered too.
                if (_off)
                {
                    // Renderers destroyed with their item are forgotten.
                    var dead = new List<Renderer>();
                    // Destroyed renderers compare equal to null under Unity's overload; they are
                    // gathered first because removing keys while enumerating the dictionary would
                    // throw.
                    foreach (Renderer r in Saved.Keys)
                    {
                        if (r == null) dead.Add(r);
                    }
                    foreach (Renderer r in dead) Saved.Remove(r);
                    foreach (GrabbableObject g in placed) Cut(g);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Ombres des objets du vaisseau : " + e.Message);
            }
        }

        private static void Cut(GrabbableObject g)
        {
            // Inactive children are included, so parts hidden at the moment are cut as well.
            foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers already Off are left untracked, and a renderer already saved keeps its
                // first recorded mode, so a second cut never records Off as the mode to restore.
                if (r.shadowCastingMode != ShadowCastingMode.Off && !Saved.ContainsKey(r))
                {
                    Saved[r] = r.shadowCastingMode;
                    r.shadowCastingMode = ShadowCastingMode.Off;
                }
            }
        }

        private static void Taken(GrabbableObject __instance)
        {
            try
            {
                // When nothing is cut, this skips walking the item's renderers on every pickup.
                if (Saved.Count == 0)
                {
                    return;
                }
                foreach (Renderer r in __instance.GetComponentsInChildren<Renderer>(true))
                {
                    // Only renderers this class turned off are touched; removing the entry keeps
                    // RestoreAll from setting them again.
                    if (Saved.TryGetValue(r, out ShadowCastingMode mode))
                    {
                        r.shadowCastingMode = mode;
                        Saved.Remove(r);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Ombres des objets du vaisseau : " + e.Message);
            }
        }

        private static void RestoreAll()
        {
            foreach (KeyValuePair<Renderer, ShadowCastingMode> kv in Saved)
            {
                // Renderers destroyed since the cut are skipped, and Clear drops their entries
                // along with the rest.
                if (kv.Key != null) kv.Key.shadowCastingMode = kv.Value;
            }
            Saved.Clear();
        }
    }
}
