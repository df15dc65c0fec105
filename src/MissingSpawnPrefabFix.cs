using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // Some planet data refer to content that has no model: an item in the scrap list without model makes
    // scrap spawning fail, a hazard or outdoor object without model cannot be placed. Before spawning, scrap
    // entries without model are removed, hazards borrow the model of the same hazard from another moon, and
    // whatever has no model left is not placed.
    internal static class MissingSpawnPrefabFix
    {
        /// <summary>
        /// The key is planet plus message. The set is never cleared, so each warning appears once
        /// per session for each moon.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();

        internal static bool Apply(Harmony h)
        {
            var scrap = AccessTools.Method(typeof(RoundManager), "SpawnScrapInLevel");
            var map = AccessTools.Method(typeof(RoundManager), "SpawnMapObjects");   // traps
            var outs = AccessTools.Method(typeof(RoundManager), "SpawnOutsideHazards");
            if (scrap == null || map == null || outs == null) return false;
            // The prefix runs first, so other prefixes on these methods see lists that are already
            // cleaned.
            var pre = new HarmonyMethod(typeof(MissingSpawnPrefabFix), nameof(Prefix)) { priority = Priority.First };
            // The same prefix goes before all three spawn methods. Each run checks the whole
            // level, so later runs find little left to do.
            h.Patch(scrap, prefix: pre);
            h.Patch(map, prefix: pre);
            h.Patch(outs, prefix: pre);
            return true;
        }

        private static void Note(SelectableLevel lvl, string what)
        {
            string key = (lvl != null ? lvl.PlanetName : "?") + "|" + what;
            if (Logged.Add(key))
                Plugin.Log.LogWarning("Lune « " + (lvl != null ? lvl.PlanetName : "?") + " » : " + what);
        }

        private static void Prefix(RoundManager __instance)
        {
            try
            {
                var lvl = __instance != null ? __instance.currentLevel : null;
                if (lvl == null) return;

                // 1. scrap: entries without item model cannot be picked nor spawned
                if (lvl.spawnableScrap != null)
                    for (int i = lvl.spawnableScrap.Count - 1; i >= 0; i--)
                    {
                        var e = lvl.spawnableScrap[i];
                        if (e == null || e.spawnableItem == null || e.spawnableItem.spawnPrefab == null)
                        {
                            Note(lvl, "objet sans modèle retiré de la liste du scrap ("
                                + ((e != null && e.spawnableItem != null) ? e.spawnableItem.itemName : "entrée vide") + ").");
                            // This removes the entry from the level's own list, so it stays gone
                            // for the rest of the session, not just this round.
                            lvl.spawnableScrap.RemoveAt(i);
                        }
                    }

                // 2. traps without model: borrow the model of the same trap wherever it is still present
                if (lvl.indoorMapHazards != null)
                    foreach (var hz in lvl.indoorMapHazards)
                    {
                        if (hz == null || hz.hazardType == null || hz.hazardType.prefabToSpawn != null) continue;
                        var borrowed = BorrowIndoor(hz.hazardType.name);
                        if (borrowed != null)
                        {
                            // This writes into the shared hazard type, so other moons using the
                            // same type see a model and skip borrowing.
                            hz.hazardType.prefabToSpawn = borrowed;
                            Note(lvl, "piège « " + hz.hazardType.name + " » sans modèle : modèle repris d'une autre lune.");
                        }
                        else
                        {
                            // The curve is zero at both ends, so it gives 0 anywhere in 0..1 and
                            // none spawn. The change stays on the level.
                            hz.numberToSpawn = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 0f));
                            Note(lvl, "piège « " + hz.hazardType.name + " » sans modèle : pas posé.");
                        }
                    }

                // 3. outside objects without model: nothing to borrow, not placed
                if (lvl.spawnableOutsideObjects != null)
                    foreach (var o in lvl.spawnableOutsideObjects)
                    {
                        if (o == null || o.spawnableObject == null || o.spawnableObject.prefabToSpawn != null) continue;
                        // Same zero curve: the object's random amount is always 0.
                        o.randomAmount = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 0f));
                        Note(lvl, "objet extérieur « " + o.spawnableObject.name + " » sans modèle : pas posé.");
                    }
            }
            catch (System.Exception e)
            {
                // A failure is only logged. The spawn method still runs with whatever was repaired
                // before the error.
                Plugin.Log.LogWarning("Lune : vérification des modèles manquants impossible (" + e.Message + ").");
            }
        }

        // Another moon still having a model for a trap of the same name
        private static GameObject BorrowIndoor(string name)
        {
            var s = StartOfRound.Instance;
            // An empty name would otherwise match other nameless hazards.
            if (s == null || s.levels == null || string.IsNullOrEmpty(name)) return null;
            foreach (var lvl in s.levels)
            {
                if (lvl == null || lvl.indoorMapHazards == null) continue;
                foreach (var hz in lvl.indoorMapHazards)
                    if (hz != null && hz.hazardType != null && hz.hazardType.prefabToSpawn != null
                        && hz.hazardType.name == name)
                        return hz.hazardType.prefabToSpawn;
            }
            return null;
        }
    }
}
