// Objets synchronisés d'une manche (RoundManager.SpawnSyncedProps) : un SpawnSyncedObject sans modèle arrêtait la
// pose avec une exception, et les suivants n'étaient jamais posés. Les éléments dont le modèle est nul sont retirés
// avant la pose vanilla.
using System;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// A prefix on RoundManager.SpawnSyncedProps runs this check each time, and the original always
    /// runs afterwards.
    /// </summary>
    internal static class SyncedPropsNullPrefabFix
    {
        private static int _removed;

        internal static bool Apply(HarmonyLib.Harmony h)
        {
            System.Reflection.MethodInfo m = HarmonyLib.AccessTools.Method(typeof(RoundManager), "SpawnSyncedProps");
            if (m == null)
            {
                return false;
            }

            h.Patch(m, prefix: new HarmonyLib.HarmonyMethod(typeof(SyncedPropsNullPrefabFix), nameof(Prefix)));
            return true;
        }

        private static void Prefix()
        {
            try
            {
                // FindObjectsOfType returns only active objects, so inactive SpawnSyncedObjects
                // are not checked.
                SpawnSyncedObject[] all = UnityEngine.Object.FindObjectsOfType<SpawnSyncedObject>();
                for (int i = 0; i < all.Length; i++)
                {
                    SpawnSyncedObject o = all[i];
                    if (o == null || o.spawnPrefab != null)
                    {
                        continue;
                    }

                    // The counter spans every round, so at most six lines are logged in total;
                    // later removals are silent.
                    _removed++;
                    if (_removed <= 6)
                    {
                        Plugin.Log.LogInfo("Objet synchronisé sans modèle retiré avant la pose : « " + AnimationSoundSourceFix.Path(o.transform) + " » (avant : la pose s'arrêtait là et les objets suivants manquaient ; retirés : " + _removed + ").");
                    }

                    // Only the SpawnSyncedObject component is destroyed, not its GameObject. The
                    // destruction is immediate rather than at end of frame, so it is gone when the
                    // original runs.
                    UnityEngine.Object.DestroyImmediate(o);
                }
            }
            catch (Exception e)
            {
                // An exception stops the check midway, and the prefix returns nothing, so the
                // original still runs.
                Plugin.Log.LogWarning("Objets synchronisés : vérification impossible (" + e.Message + ").");
            }
        }
    }
}
