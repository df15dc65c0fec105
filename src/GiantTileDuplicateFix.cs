/*
 * Rewrites every call to HashSet<Tile>.Contains, in up to four spawning methods resolved by name,
 * so that the call goes through DejaServie instead. DejaServie reports a tile as already served
 * only when the set holds it and the tile is not giant. Two targets are coroutines, so their
 * MoveNext methods are patched. Giantness is measured once per tile instance id, from the combined
 * bounds of the tile's active child renderers, and the result is cached. Apply succeeds only when
 * at least three transpiled methods really contained the call, as counted by the transpiler.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // LethalCCTV : les poses de caméras et de coffres ne servent une pièce qu'une fois (HashSet<Tile>.Contains).
    // Les pièces géantes (plus de 150 m de côté) échappent à cette garde : plusieurs caméras et coffres y sont permis.
    internal static class GiantTileDuplicateFix
    {
        /// <summary>
        /// Maps a tile instance id to whether the tile is wider than 150 m on x or z. The whole map
        /// is cleared once it holds more than 4000 entries.
        /// </summary>
        static readonly Dictionary<int, bool> _geante = new Dictionary<int, bool>();
        /// <summary>
        /// Incremented by the transpiler for each method in which a Contains call was replaced.
        /// Apply reads it right after patching.
        /// </summary>
        static int _patches;

        internal static bool Apply(Harmony h)
        {
            var spawner = TypeIndex.Find("Y4NGZCompany.Facility.Cameras.DungeonCameraSpawner");
            var support = TypeIndex.Find("Y4NGZCompany.Facility.Interior.InteriorSupportSpawner");
            if (spawner == null || support == null) return false;
            var targets = new List<MethodBase>();
            var m = AccessTools.Method(spawner, "RunSpawnPipeline"); if (m != null) targets.Add(m);
            m = AccessTools.Method(support, "TrySpawnForRound"); if (m != null) targets.Add(m);
            var routine = AccessTools.Method(support, "SpawnForRoundRoutine");
            if (routine != null) { m = AccessTools.EnumeratorMoveNext(routine); if (m != null) targets.Add(m); }
            // La passe budgétée de fond de manche (coroutine) reçoit la même garde.
            var injector = TypeIndex.Find("Y4NGZCompany.Facility.Cameras.InteriorSupportCameraInjector");
            m = injector != null ? AccessTools.Method(injector, "EnsureCamerasForSupportPosesBudgeted") : null;
            if (m != null) { m = AccessTools.EnumeratorMoveNext(m); if (m != null) targets.Add(m); }
            // If fewer than three targets are found, Apply aborts without patching anything.
            if (targets.Count < 3) return false;
            var transpiler = new HarmonyMethod(typeof(GiantTileDuplicateFix), nameof(Transpiler));
            foreach (var t in targets) h.Patch(t, transpiler: transpiler);
            // Finding the methods is not enough: at least three of them must really have contained
            // the call.
            return _patches >= 3;
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> codes)
        {
            var tileT = TypeIndex.Find("DunGen.Tile");
            // This is the closed generic HashSet<Tile>.Contains. If DunGen.Tile is not found, it
            // stays null and every instruction passes through unchanged.
            var contains = tileT != null ? AccessTools.Method(typeof(HashSet<>).MakeGenericType(tileT), "Contains") : null;
            var repl = AccessTools.Method(typeof(GiantTileDuplicateFix), nameof(DejaServie));
            bool seen = false;
            foreach (var c in codes)
            {
                // The replacement call takes over the labels and exception blocks of the old call,
                // so branches that targeted it still land there.
                if (contains != null && c.Calls(contains))
                {
                    // HashSet<Tile>.Contains(Tile) laisse l'ensemble et la pièce sur la pile : DejaServie les prend tous deux.
                    yield return new CodeInstruction(OpCodes.Call, repl) { labels = c.labels, blocks = c.blocks };
                    seen = true;
                    continue;
                }
                yield return c;
            }
            if (seen) _patches++;
        }

        public static bool DejaServie(object ensemble, object tuile)
        {
            // The set's own Contains is invoked on its runtime type, so for a tile that is not
            // giant the answer is exactly the set's.
            bool deja = (bool)ensemble.GetType().GetMethod("Contains").Invoke(ensemble, new object[] { tuile });
            if (!deja) return false;
            var comp = tuile as Component;
            // A tile that is not a Component cannot be measured, so it stays blocked.
            if (comp == null) return true;
            int id = comp.GetInstanceID();
            bool geante;
            if (!_geante.TryGetValue(id, out geante))
            {
                // Past 4000 ids the cache is emptied, and tiles are measured again as they come
                // up.
                if (_geante.Count > 4000) _geante.Clear();
                var live = default(Bounds);
                bool any = false;
                foreach (var r in comp.GetComponentsInChildren<Renderer>(false))
                {
                    if (!any) { live = r.bounds; any = true; }
                    else live.Encapsulate(r.bounds);
                }
                // Only horizontal extent counts. For example, bounds of 200×30×90 m give max(200,
                // 90) = 200 > 150, so the tile is giant. A tile with no active renderer is never
                // giant.
                geante = any && Mathf.Max(live.size.x, live.size.z) > 150f;
                _geante[id] = geante;
                if (geante)
                    Plugin.Log.LogInfo("LethalCCTV : pièce géante « " + comp.name + " » (" + live.size.ToString("F0")
                        + " m) : plusieurs caméras et coffres y sont permis.");
            }
            // A giant tile returns false, so the caller treats it as not yet served and may place
            // again.
            return !geante;
        }
    }
}
