// Au départ du vaisseau et avant le déchargement d'une scène (MoveObjectsFromSceneToDontDestroyOnLoad), les objets
// ramassables rangés dans un meuble ou un décor de la lune sont sortis sur place, pour ne pas être détruits avec
// lui (« Invalid Destroy »).
using System;
using System.Collections.Generic;

namespace PeldaRex
{
    /// <summary>
    /// The same routine runs from two hooks. After ShipHasLeft it checks every spawned object;
    /// before Netcode moves a scene's objects to DontDestroyOnLoad, it checks only that scene.
    /// </summary>
    internal static class SceneUnloadNestedItemsFix
    {
        /// <summary>
        /// Both methods must be found, or nothing is patched.
        /// </summary>
        internal static bool Apply(HarmonyLib.Harmony h)
        {
            Type t = TypeIndex.Find("Unity.Netcode.DefaultSceneManagerHandler");
            System.Reflection.MethodInfo m = t != null ? HarmonyLib.AccessTools.Method(t, "MoveObjectsFromSceneToDontDestroyOnLoad") : null;
            System.Reflection.MethodInfo shipGone = HarmonyLib.AccessTools.Method(typeof(StartOfRound), "ShipHasLeft");
            if (m == null || shipGone == null)
            {
                return false;
            }

            h.Patch(shipGone, postfix: new HarmonyLib.HarmonyMethod(typeof(SceneUnloadNestedItemsFix), nameof(ShipHasLeftPostfix)));
            h.Patch(m, prefix: new HarmonyLib.HarmonyMethod(typeof(SceneUnloadNestedItemsFix), nameof(Prefix)));
            return true;
        }

        private static void ShipHasLeftPostfix()
        {
            Release(null, "Vaisseau parti");
        }

        private static void Prefix(UnityEngine.SceneManagement.Scene scene)
        {
            Release(scene, "Déchargement de la lune");
        }

        /// <summary>
        /// A null only means every scene. Otherwise objects are filtered by matching scene handle.
        /// </summary>
        private static void Release(UnityEngine.SceneManagement.Scene? only, string when)
        {
            try
            {
                Unity.Netcode.NetworkManager nm = Unity.Netcode.NetworkManager.Singleton;
                if (nm == null || nm.SpawnManager == null)
                {
                    return;
                }

                StartOfRound sor = StartOfRound.Instance;
                UnityEngine.Transform elev = sor != null ? sor.elevatorTransform : null;
                int released = 0;
                List<string> names = new List<string>();
                // The loop walks a copy of the spawned list, not the live collection.
                foreach (Unity.Netcode.NetworkObject no in new List<Unity.Netcode.NetworkObject>(nm.SpawnManager.SpawnedObjectsList))
                {
                    // IsSceneObject is a nullable bool, so "!= false" skips both null and true.
                    // Only objects spawned at runtime go on.
                    if (no == null || no.IsSceneObject != false)
                    {
                        continue;
                    }

                    if (only.HasValue && no.gameObject.scene.handle != only.Value.handle)
                    {
                        continue;
                    }

                    GrabbableObject go = no.GetComponent<GrabbableObject>();
                    UnityEngine.Transform par = no.transform.parent;
                    // Only grabbable objects that have a parent and are neither held nor pocketed
                    // are considered.
                    if (go == null || par == null || go.isHeld || go.isPocketed)
                    {
                        continue;
                    }

                    // This finds the nearest NetworkObject at or above the parent, inactive ones
                    // included.
                    Unity.Netcode.NetworkObject so = par.GetComponentInParent<Unity.Netcode.NetworkObject>(true);
                    // An item is released if either case holds. (A): its holder is destroyed with
                    // the scene and is not under the elevator. (B): it is not held by an enemy,
                    // not in the ship room or elevator, and not under the elevator, and any holder
                    // is not an item, vehicle, enemy or player. With no elevator, the elevator
                    // tests pass.
                    if (!((so != null && so.DestroyWithScene && (elev == null || !so.transform.IsChildOf(elev))) || (!go.isHeldByEnemy
                        && !go.isInShipRoom && !go.isInElevator && (elev == null || !no.transform.IsChildOf(elev)) && (so == null
                        || (so.GetComponent<GrabbableObject>() == null && so.GetComponent<VehicleController>() == null
                        && so.GetComponent<EnemyAI>() == null && so.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>(true) == null)))))
                    {
                        continue;
                    }

                    // The log uses the holder's name, or the root's name when there is no holder.
                    string spotName = so != null ? so.name : par.root.name;
                    bool saved = no.AutoObjectParentSync;
                    // Parent sync is off only around this SetParent, then restored to its former
                    // value. With true, the item keeps its world position.
                    no.AutoObjectParentSync = false;
                    no.transform.SetParent(null, true);
                    no.AutoObjectParentSync = saved;
                    if (names.Count < 6)
                    {
                        names.Add(no.name + " (dans « " + spotName + " »)");
                    }

                    released++;
                }

                // A log line is written only when something moved, with up to six names.
                if (released > 0)
                {
                    Plugin.Log.LogInfo(when + " : " + released + " objet(s) rangé(s) dans un meuble ou un décor de la lune sorti(s) sur place, gardé(s) jusqu'au retrait du butin par l'hôte (avant : détruits avec le meuble chez le joueur, « Invalid Destroy ») : " + string.Join(" ; ", names) + (released > names.Count ? " ; …" : "") + ".");
                }
            }
            catch (Exception e)
            {
                // An exception ends the pass, and items already moved stay unparented.
                Plugin.Log.LogWarning(when + " : objets rangés dans les meubles pas vérifiés (" + e.Message + ").");
            }
        }
    }
}
