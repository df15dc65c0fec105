/*
 * Removes redundant child NetworkObjects from networked prefabs and adds two diagnostics, all
 * hooked in through Harmony. MenuPostfix passes each prefab registered with the NetworkManager to
 * Clean. Clean deletes a child NetworkObject when nothing under it is a NetworkBehaviour, or when
 * all of those are InteractTriggers. SpawnPrefix runs a narrower pass on each non-scene object
 * about to spawn. The diagnostics scan the scene at end of round for unspawned GrabbableObjects,
 * and after level generation for unreadable "PCMonitor" meshes. All paths share the _done set, so
 * each per-object message is logged at most once per process.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    // Des mods enregistrent des objets dont un objet réseau est caché DANS
    // l'objet. On retire chaque objet réseau imbriqué inutile (sans script
    // réseau, ou avec seulement des déclencheurs) des prefabs enregistrés,
    // au démarrage du menu et du vaisseau — et, par sécurité, juste avant
    // l'apparition d'un objet imbriqué. Un objet réseau imbriqué qui porte
    // un script réseau est gardé, sa synchro automatique de parent coupée.
    static class NestedNetworkObjectFix
    {
        /// <summary>
        /// Only the menu hook is required. A missing MenuManager.Start returns false with nothing
        /// patched, while a missing StartOfRound.Start or SpawnInternal just leaves that hook out
        /// and still returns true.
        /// </summary>
        internal static bool Apply(Harmony h)
        {
            System.Reflection.MethodInfo menuStart = AccessTools.Method(typeof(MenuManager), "Start");
            System.Reflection.MethodInfo shipStart = AccessTools.Method(typeof(StartOfRound), "Start");
            if (menuStart == null)
                return false;
            h.Patch(menuStart, postfix: new HarmonyMethod(
                typeof(NestedNetworkObjectFix), "MenuPostfix"));
            // Le nettoyage est aussi fait au démarrage du vaisseau.
            if (shipStart != null)
                h.Patch(shipStart, postfix: new HarmonyMethod(
                    typeof(NestedNetworkObjectFix), "MenuPostfix"));
            System.Reflection.MethodInfo spawn = AccessTools.Method(
                typeof(NetworkObject), "SpawnInternal");
            if (spawn != null)
                h.Patch(spawn, prefix: new HarmonyMethod(
                    typeof(NestedNetworkObjectFix), "SpawnPrefix"));
            return true;
        }

        /// <summary>
        /// Returns false without patching when RoundManager has no DespawnPropsAtEndOfRound, so the
        /// caller can report the diagnostic as inactive.
        /// </summary>
        internal static bool ApplyUnspawnedDiag(Harmony h)
        {
            System.Reflection.MethodInfo m = AccessTools.Method(typeof(RoundManager), "DespawnPropsAtEndOfRound");
            if (m == null)
                return false;
            h.Patch(m, prefix: new HarmonyMethod(typeof(NestedNetworkObjectFix), "DespawnDiagPrefix"));
            return true;
        }

        // Diagnostic : le modèle du moniteur (mesh non lisible) est ignoré
        // par le calcul de chemin. Sans effet pratique (écran posé sur un
        // bureau, où aucun monstre ne marche). Une fois par chemin, à la fin
        // de la génération d'un niveau.
        internal static bool ApplyPcMonitorDiag(Harmony h)
        {
            System.Reflection.MethodInfo m = AccessTools.Method(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc");
            if (m == null)
                return false;
            h.Patch(m, postfix: new HarmonyMethod(typeof(NestedNetworkObjectFix), "PcMonitorPostfix"));
            return true;
        }

        /// <summary>
        /// Scans every loaded MeshFilter once the level is built and logs each non-readable mesh
        /// named exactly "PCMonitor", keyed by its full hierarchy path.
        /// </summary>
        private static void PcMonitorPostfix()
        {
            try
            {
                foreach (MeshFilter mf in Object.FindObjectsOfType<MeshFilter>())
                {
                    Mesh m = mf != null ? mf.sharedMesh : null;
                    if (m == null || m.isReadable || m.name != "PCMonitor")
                        continue;
                    string path = mf.gameObject.name;
                    // Prepends each ancestor's name, so a filter on "Screen" under "Desk" under
                    // "Office" yields "Office/Desk/Screen".
                    for (Transform t = mf.transform.parent; t != null; t = t.parent)
                        path = t.name + "/" + path;
                    // The "pcmonitor:" prefix keeps these keys apart from other entries in _done,
                    // so a given path is reported only on the first level where it appears.
                    if (_done.Add("pcmonitor:" + path))
                        Plugin.Log.LogInfo("Diagnostic : modèle « PCMonitor » non lisible (ignoré par le calcul de navigation, sans effet : écran posé sur un bureau, où aucun monstre ne marche ; lot 17) sur « "
                            + path + " ».");
                }
            }
            catch
            {
            }
        }

        // Diagnostic de fin de manche (hôte) : liste les objets, sacs
        // compris, qui ne sont jamais apparus sur le réseau.
        private static void DespawnDiagPrefix()
        {
            try
            {
                // Clients return at once; only a process that is both server and client, host or
                // solo, runs the scan.
                if (!Plugin.IsHost)
                    return;
                // Maps each object to a description of the bag holding it, or null when loose; the
                // dictionary keeps an object found by both scans from being counted twice.
                var seen = new Dictionary<GrabbableObject, string>();
                // The true argument includes inactive objects, so disabled items are counted too.
                foreach (GrabbableObject g in Object.FindObjectsOfType<GrabbableObject>(true))
                {
                    if (g != null && !seen.ContainsKey(g))
                        seen[g] = null;
                }
                foreach (BeltBagItem bag in Object.FindObjectsOfType<BeltBagItem>(true))
                {
                    if (bag == null || bag.objectsInBag == null)
                        continue;
                    // Bag contents overwrite the null entry written above, and objects reached
                    // only through a bag are added here, so seen.Count covers both sources.
                    foreach (GrabbableObject g in bag.objectsInBag)
                    {
                        if (g != null)
                            seen[g] = bag.gameObject.name + " (n° " +
                                (bag.NetworkObject != null ? bag.NetworkObject.NetworkObjectId.ToString() : "?") + ")";
                    }
                }
                int unspawned = 0;
                foreach (KeyValuePair<GrabbableObject, string> kv in seen)
                {
                    GrabbableObject obj = kv.Key;
                    if (obj.NetworkObject != null && obj.NetworkObject.IsSpawned)
                        continue;
                    unspawned++;
                    string path = obj.gameObject.name;
                    for (Transform t = obj.transform.parent; t != null; t = t.parent)
                        path = t.name + "/" + path;
                    string key = "unspawned:" + path;
                    // The warning key is "unspawned:" plus the path, so the same path warns once
                    // per process even across rounds, while the unspawned counter still counts it
                    // every round.
                    if (_done.Add(key))
                    {
                        Plugin.Log.LogWarning("Diagnostic : objet jamais apparu sur le réseau trouvé en fin de manche : « "
                            + path + " » (" + obj.GetType().FullName
                            + ", actif : " + obj.gameObject.activeInHierarchy
                            + ", position " + obj.transform.position
                            + (kv.Value != null ? ", dans le sac " + kv.Value : "")
                            + (obj.NetworkObject == null ? ", sans NetworkObject" : ", NetworkObject non apparu")
                            + ", scène « " + obj.gameObject.scene.name + " »).");
                    }
                }
                Plugin.Log.LogInfo("Diagnostic fin de manche : " + seen.Count
                    + " objet(s) vu(s) (inactifs et sacs compris), " + unspawned
                    + " jamais apparu(s) sur le réseau.");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Diagnostic des objets jamais apparus impossible (" + e.Message + ").");
            }
        }

        /// <summary>
        /// Runs before NetworkObject.SpawnInternal on the object about to spawn; scene objects are
        /// left alone.
        /// </summary>
        private static void SpawnPrefix(NetworkObject __instance)
        {
            try
            {
                if (__instance == null || __instance.IsSceneObject == true)
                    return;
                NetworkObject[] nested =
                    __instance.GetComponentsInChildren<NetworkObject>(true);
                // The array includes __instance's own NetworkObject, so a length of 1 means there
                // is no nested one to handle.
                if (nested.Length < 2)
                    return;
                // Juste avant l'apparition : chaque objet réseau imbriqué sans
                // script réseau est retiré ; avec un script réseau, il est
                // gardé et sa synchro automatique de parent est coupée.
                for (int i = 0; i < nested.Length; i++)
                {
                    NetworkObject child = nested[i];
                    if (child == null || child == __instance)
                        continue;
                    // The key holds only the root and child names, so two children with the same
                    // name at different depths share one log entry.
                    string path = __instance.gameObject.name + "/" + child.gameObject.name;
                    NetworkBehaviour[] behaviours = child.GetComponentsInChildren<NetworkBehaviour>(true);
                    // Unlike Clean, any NetworkBehaviour here, InteractTrigger included, keeps the
                    // child; only its parent sync is switched off.
                    if (behaviours.Length > 0)
                    {
                        bool autoSync = child.AutoObjectParentSync;
                        if (autoSync)
                            child.AutoObjectParentSync = false;
                        if (_done.Add("!" + path))
                            Plugin.Log.LogWarning("Réseau : « " + path
                                + " » est un objet réseau imbriqué avec un script réseau : gardé"
                                + (autoSync ? ", synchro automatique de parent coupée (il reste attaché à son objet)." : " (synchro de parent déjà coupée)."));
                    }
                    else
                    {
                        // Destroys only the NetworkObject component; the child GameObject and its
                        // other components stay on the spawning object.
                        Object.DestroyImmediate(child);
                        if (_done.Add(path))
                            Plugin.Log.LogInfo("Réseau : objet réseau imbriqué inutile retiré de « "
                                + path + " » juste avant son apparition.");
                    }
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Réseau : vérification des objets imbriqués impossible (" + e.Message + ").");
            }
        }

        /// <summary>
        /// Log keys shared by the diagnostics and both cleanup passes; entries are never removed,
        /// which is what limits each keyed message to one per process.
        /// </summary>
        private static readonly HashSet<string> _done = new HashSet<string>();

        // Prefabs déjà vérifiés, par identifiant d'instance.
        private static readonly HashSet<int> _checked = new HashSet<int>();

        // Parcourt les prefabs réseau enregistrés et nettoie chacun une fois.
        private static void MenuPostfix()
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                // Returns quietly when there is no NetworkManager or prefab list yet; the call
                // from the other Start hook can then do the work.
                if (nm == null || nm.NetworkConfig == null || nm.NetworkConfig.Prefabs == null)
                    return;
                // With postfixes on both Start methods, this loop can run many times, but _checked
                // in Clean makes repeat visits return at once.
                foreach (NetworkPrefab p in nm.NetworkConfig.Prefabs.Prefabs)
                {
                    GameObject prefab = p != null ? p.Prefab : null;
                    if (prefab != null)
                        Clean(prefab);
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Réseau : nettoyage des objets réseau imbriqués impossible (" + e.Message + ").");
            }
        }

        private static void Clean(GameObject prefab)
        {
            // HashSet.Add returns false for an instance ID already seen, so each prefab is
            // inspected once even when both hooks fire.
            if (!_checked.Add(prefab.GetInstanceID()))
                return;
            NetworkObject[] nested =
                prefab.GetComponentsInChildren<NetworkObject>(true);
            if (nested.Length < 2)
                return;
            for (int i = 0; i < nested.Length; i++)
            {
                NetworkObject child = nested[i];
                if (child == null || child.gameObject == prefab)
                    continue;
                // On retire l'objet réseau SEULEMENT s'il est inutile : aucun
                // script réseau en dessous, ou uniquement des InteractTrigger,
                // qui appartiennent alors à l'objet principal et sont envoyés
                // sur le réseau avec lui.
                NetworkBehaviour[] behaviours = child.GetComponentsInChildren<NetworkBehaviour>(true);
                // Starts true only when there is at least one behaviour; an empty array is handled
                // by the Length == 0 test instead.
                bool triggersOnly = behaviours.Length > 0;
                foreach (NetworkBehaviour b in behaviours)
                {
                    // The type must match exactly, so a subclass of InteractTrigger or a null
                    // entry counts as a real script and keeps the child.
                    if (b == null || b.GetType() != typeof(InteractTrigger))
                    {
                        triggersOnly = false;
                        break;
                    }
                }
                // A child whose subtree holds two InteractTriggers gives triggersOnly true and is
                // removed, and the log reports 2 triggers. A child with one InteractTrigger plus
                // any other NetworkBehaviour is left unchanged here.
                if (behaviours.Length == 0 || triggersOnly)
                {
                    string path = prefab.name + "/" + child.gameObject.name;
                    // The true argument lets DestroyImmediate act on asset-backed prefabs; only
                    // the NetworkObject component goes, and the GameObject and its triggers
                    // remain.
                    Object.DestroyImmediate(child, true);
                    if (_done.Add(path))
                    {
                        Plugin.Log.LogInfo(triggersOnly
                            ? "Réseau : objet réseau imbriqué retiré du modèle « " + path
                                + " » ; ses " + behaviours.Length
                                + " déclencheur(s) appartiennent maintenant à l'objet principal (envoyés sur le réseau avec lui)."
                            : "Réseau : objet réseau imbriqué inutile retiré du modèle « "
                                + path + " ».");
                    }
                }
            }
        }
    }
}
