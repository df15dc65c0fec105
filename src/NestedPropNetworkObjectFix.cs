// Au démarrage de StartOfRound, retire des prefabs réseau les objets réseau imbriqués dans celui du prefab (portes
// et interrupteurs rattachés à l'objet réseau de leur meuble) ; ceux qui portent un NetworkBehaviour autre
// qu'InteractTrigger ou AnimatedObjectTrigger sont laissés tels quels.
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// The check runs as a postfix on StartOfRound.Start, and can also be called directly through
    /// FixAll, which returns the summary text.
    /// </summary>
    internal static class NestedPropNetworkObjectFix
    {
        /// <summary>
        /// Types are matched by short class name (GetType().Name), so any class with one of these
        /// names counts as allowed.
        /// </summary>
        private static readonly HashSet<string> Allowed = new HashSet<string> { "InteractTrigger", "AnimatedObjectTrigger" };

        /// <summary>
        /// This flag is set after the first complete pass. From then on a pass logs only when it
        /// removed something.
        /// </summary>
        private static bool _done;

        internal static bool Apply(Harmony h)
        {
            System.Reflection.MethodInfo m = AccessTools.Method(typeof(StartOfRound), "Start");
            if (m == null)
            {
                return false;
            }

            h.Patch(m, postfix: new HarmonyMethod(typeof(NestedPropNetworkObjectFix), nameof(Postfix)));
            return true;
        }

        /// <summary>
        /// The summary string is discarded here; it only goes to the log.
        /// </summary>
        private static void Postfix()
        {
            FixAll();
        }

        // « pas de Netcode » quand le gestionnaire réseau n'est pas là, sinon le bilan (retirés + laissés tels quels).
        internal static string FixAll()
        {
            try
            {
                // Any missing link in this chain returns early, before _done is set.
                Unity.Netcode.NetworkManager nm = Unity.Netcode.NetworkManager.Singleton;
                if (nm == null || nm.NetworkConfig == null || nm.NetworkConfig.Prefabs == null)
                {
                    return "pas de Netcode";
                }

                int removed = 0;
                int leftBehind = 0;
                List<string> names = new List<string>();
                List<string> lefts = new List<string>();
                foreach (Unity.Netcode.NetworkPrefab prefab in nm.NetworkConfig.Prefabs.Prefabs)
                {
                    if (prefab == null)
                    {
                        continue;
                    }

                    // Both the prefab and its override target are checked, and either may be null.
                    foreach (GameObject gameObject in new[] { prefab.Prefab, prefab.OverridingTargetPrefab })
                    {
                        if (gameObject == null || gameObject.GetComponent<Unity.Netcode.NetworkObject>() == null)
                        {
                            continue;
                        }

                        Unity.Netcode.NetworkObject main = gameObject.GetComponent<Unity.Netcode.NetworkObject>();
                        // With true, inactive children are included. The result also contains the
                        // root's own NetworkObject, which is why main is skipped.
                        foreach (Unity.Netcode.NetworkObject nested in gameObject.GetComponentsInChildren<Unity.Netcode.NetworkObject>(true))
                        {
                            if (nested == null || nested == main)
                            {
                                continue;
                            }

                            // le type du premier composant réseau de l'objet imbriqué qui n'est pas dans la liste
                            // des composants permis : l'objet est alors laissé tel quel.
                            string keepBecause = null;
                            // A behaviour whose nearest NetworkObject is a deeper one is skipped,
                            // so each nested object is judged only by the behaviours it owns. The
                            // first one not in Allowed keeps the object and gives the reason.
                            foreach (Unity.Netcode.NetworkBehaviour comp in nested.GetComponentsInChildren<Unity.Netcode.NetworkBehaviour>(true))
                            {
                                if (comp == null || comp.GetComponentInParent<Unity.Netcode.NetworkObject>(true) != nested)
                                {
                                    continue;
                                }

                                if (!Allowed.Contains(comp.GetType().Name))
                                {
                                    keepBecause = comp.GetType().Name;
                                    break;
                                }
                            }

                            // The "prefab/nested" label is used only in the log lists.
                            string spot = gameObject.name + "/" + nested.name;
                            if (keepBecause != null)
                            {
                                leftBehind++;
                                // Each list holds at most six labels while the counts keep going.
                                // " ; …" is appended when a count exceeds its list.
                                if (lefts.Count < 6)
                                {
                                    lefts.Add(spot + " (" + keepBecause + ")");
                                }

                                continue;
                            }

                            // Only the NetworkObject component is destroyed; its GameObject and
                            // other components stay. The true argument allows this on prefab
                            // assets.
                            UnityEngine.Object.DestroyImmediate(nested, true);
                            removed++;
                            if (names.Count < 6)
                            {
                                names.Add(spot);
                            }
                        }
                    }
                }

                // For example, 8 removed with 6 names gives six labels followed by " ; …", then
                // the left-behind part only when leftBehind is above 0.
                string res = removed + " objet(s) réseau imbriqué(s) retiré(s) des modèles (portes et interrupteurs rattachés à l'objet réseau de leur meuble)" + (names.Count > 0 ? " : " + string.Join(" ; ", names) + (removed > names.Count ? " ; …" : "") : "") + (leftBehind > 0 ? " ; " + leftBehind + " laissé(s) tel(s) quel(s) : " + string.Join(" ; ", lefts) + (leftBehind > lefts.Count ? " ; …" : "") : "");
                // The first successful pass always logs. Later passes log only if they removed
                // something.
                if (!_done || removed > 0)
                {
                    Plugin.Log.LogInfo("Objets réseau imbriqués : " + res + ".");
                }

                _done = true;
                return res;
            }
            catch (Exception e)
            {
                // An exception leaves _done unset and is returned as text.
                Plugin.Log.LogWarning("Objets réseau imbriqués : modèles pas vérifiés (" + e.GetType().Name + " : " + e.Message + ").");
                return "erreur " + e.Message;
            }
        }
    }
}
