using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // The Upside-Down items of LegaFusionCore and Stranger Things are no longer spawned with the
    // regular scrap: they only appear in a round where portals are opened (SpawnPortalsForServer),
    // and the Upside-Down enemy only spawns in such a round. Normal rounds are unchanged.
    internal static class UpsideDownGate
    {
        private static MethodInfo _spawnNewItems;      // LegaFusionCore RoundManagerPatch.SpawnNewItems.
        private static MethodInfo _spawnMirrorObjects; // Stranger Things RoundManagerPatch.SpawnMirrorObjects.
        internal static bool Active;                   // Portals were opened this round.
        private static bool _spawningOnPurpose;        // We are calling the spawn methods ourselves right now.

        internal static bool Apply(Harmony h)
        {
            var legaRoundPatch = TypeIndex.Find("LegaFusionCore.Patches.RoundManagerPatch");
            var stRoundPatch = TypeIndex.Find("StrangerThings.Patches.RoundManagerPatch");
            var enemyAi = TypeIndex.Find("StrangerThings.Patches.EnemyAIPatch");
            var mapObjManager = TypeIndex.Find("StrangerThings.Managers.MapObjectsManager");
            if (legaRoundPatch == null || stRoundPatch == null || enemyAi == null || mapObjManager == null)
            {
                return false;
            }
            _spawnNewItems = AccessTools.Method(legaRoundPatch, "SpawnNewItems", Type.EmptyTypes);
            _spawnMirrorObjects = AccessTools.Method(stRoundPatch, "SpawnMirrorObjects", Type.EmptyTypes);
            var spawnDemogorgon = AccessTools.Method(enemyAi, "SpawnUpsideDownEnemy", new[] { typeof(Vector3) });
            var openPortals = AccessTools.Method(mapObjManager, "SpawnPortalsForServer", Type.EmptyTypes);
            var spawnScrap = AccessTools.Method(typeof(RoundManager), "SpawnScrapInLevel");
            if (_spawnNewItems == null || _spawnMirrorObjects == null || spawnDemogorgon == null || openPortals == null || spawnScrap == null)
            {
                return false;
            }

            // Priority 800 is above Harmony's default of 400, so this reset runs before
            // default-priority prefixes on SpawnScrapInLevel and clears the flags before anything
            // spawns.
            h.Patch(spawnScrap, prefix: new HarmonyMethod(typeof(UpsideDownGate), nameof(ResetForNewRound)) { priority = Priority.First });
            // Both item spawners are blocked except while OnPortalsOpened calls them, so their
            // regular scrap-time spawn no longer places anything.
            h.Patch(_spawnNewItems, prefix: new HarmonyMethod(typeof(UpsideDownGate), nameof(OnlyWhenSpawningOnPurpose)));
            h.Patch(_spawnMirrorObjects, prefix: new HarmonyMethod(typeof(UpsideDownGate), nameof(OnlyWhenSpawningOnPurpose)));
            // The enemy spawn is skipped unless portals opened this round and the ship is not in
            // orbit.
            h.Patch(spawnDemogorgon, prefix: new HarmonyMethod(typeof(UpsideDownGate), nameof(OnlyWhenActive)));
            h.Patch(openPortals, postfix: new HarmonyMethod(typeof(UpsideDownGate), nameof(OnPortalsOpened)));
            return true;
        }

        // SpawnScrapInLevel: start of a new round, nothing is open yet.
        private static void ResetForNewRound()
        {
            Active = false;
            _spawningOnPurpose = false;
        }

        private static bool OnlyWhenSpawningOnPurpose()
        {
            return _spawningOnPurpose;
        }

        private static bool OnlyWhenActive()
        {
            return Active && StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase;
        }

        // SpawnPortalsForServer: the first time portals open in a round (host only), the
        // Upside-Down items of both mods are spawned.
        private static void OnPortalsOpened()
        {
            // The Active check means only the first portal opening of a round spawns items.
            // Clients return here, so the spawning happens on the host only.
            if (Active || !Plugin.IsHost || RoundManager.Instance == null || StartOfRound.Instance == null)
            {
                return;
            }
            if (StartOfRound.Instance.inShipPhase)
            {
                return;
            }
            // Active is set before spawning and stays true if an Invoke throws, so a failed spawn
            // is not retried in the same round.
            Active = true;
            // This flag must be set before the Invoke calls, or the prefixes above would block
            // them.
            _spawningOnPurpose = true;
            try
            {
                _spawnNewItems.Invoke(null, null);
                _spawnMirrorObjects.Invoke(null, null);
                Plugin.Log.LogInfo("Portails ouverts par un Démogorgon ou Henry Creel : le Monde à l'envers et ses objets apparaissent pour cette manche.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Impossible de faire apparaître les objets du Monde à l'envers.\n" + e);
            }
            finally
            {
                // The flag is cleared even on failure, so later calls from the other mods stay
                // blocked.
                _spawningOnPurpose = false;
            }
        }
    }
}
