/*
 * Turns off play-on-awake on clipless audio sources in every prefab registered with Netcode. It
 * runs after StartOfRound.Start, and once at patch time if a StartOfRound already exists. For each
 * prefab, FixAll collects the clipless sources. It leaves the whole prefab alone if any behaviour
 * on it is outside Unity namespaces and not in Surs. Otherwise it asks Reference whether a script
 * field holds each source, and switches off only the sources no field holds. The sources switched
 * off and the sources left alone are logged, and their counts are returned as text.
 */
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PeldaRex;

// Sources de son « jouer au réveil » sans son dans les prefabs du Netcode.
//
// Au démarrage du vaisseau (et tout de suite si le vaisseau est déjà là), chaque prefab réseau
// est parcouru : ses sources « jouer au réveil » sans son sont éteintes (playOnAwake faux). Sont
// laissées : les sources d'un prefab qui porte un script hors Unity et hors de la liste des
// composants sûrs (ce script peut leur donner un son), et celles qu'un champ d'un script de
// l'objet référence.
internal static class PlayOnAwakeEmptySourceFix
{
    /// <summary>
    /// Short type names, compared without namespace. A behaviour with one of these names does not
    /// make a prefab be left alone, and Reference does not look into it.
    /// </summary>
    static readonly HashSet<string> Surs = new HashSet<string>
    {
        "OccludeAudio",
        "NetworkObject",
        "SyncWithServerOnSpawn",
        "AudioReverbFilter",
        "AudioLowPassFilter",
        "AudioHighPassFilter",
        "AudioEchoFilter",
        "AudioDistortionFilter",
        "AudioChorusFilter",
        "InteractTrigger",
        "AnimatedObjectTrigger",
        "DoorLock",
        "Light",
        "HDAdditionalLightData",
        "LODGroup",
    };

    internal static bool Apply(Harmony h)
    {
        var cible = AccessTools.Method(typeof(StartOfRound), "Start");
        if (cible == null)
        {
            return false;
        }

        h.Patch(cible, postfix: new HarmonyMethod(typeof(PlayOnAwakeEmptySourceFix), nameof(Postfix)));
        // A second run finds the sources it already switched off as no longer play-on-awake and
        // leaves them as they are.
        if (StartOfRound.Instance != null)
        {
            FixAll();
        }
        return true;
    }

    static void Postfix()
    {
        FixAll();
    }

    static bool DeUnity(System.Type t)
    {
        var ns = t.Namespace ?? "";
        // A null namespace counts as empty, so types in the global namespace are not treated as
        // Unity types.
        return ns.StartsWith("UnityEngine") || ns.StartsWith("Unity.");
    }

    // Le champ (« Type.champ ») d'un script de l'objet qui référence cette source, ou null.
    static string Reference(GameObject root, AudioSource source)
    {
        foreach (var script in root.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (script == null || Surs.Contains(script.GetType().Name))
            {
                continue;
            }
            foreach (var champ in script.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Only fields declared exactly as AudioSource or AudioSource[] are read. The first
                // field that equals the source, or whose array contains it, is returned.
                var valeur = champ.FieldType == typeof(AudioSource) || champ.FieldType == typeof(AudioSource[]) ? champ.GetValue(script) : null;
                if (valeur != (object)source)
                {
                    var tableau = valeur as AudioSource[];
                    if (tableau == null || System.Array.IndexOf(tableau, source) < 0)
                    {
                        continue;
                    }
                }
                return script.GetType().Name + "." + champ.Name;
            }
        }
        return null;
    }

    internal static string FixAll()
    {
        try
        {
            var net = Unity.Netcode.NetworkManager.Singleton;
            if (net == null || net.NetworkConfig == null || net.NetworkConfig.Prefabs == null)
            {
                // Without a NetworkManager, a config or a prefab list, nothing is scanned and this
                // text is returned.
                return "pas de Netcode";
            }
            var eteintes = new List<string>();
            var laissees = new List<string>();
            foreach (var prefabReseau in net.NetworkConfig.Prefabs.Prefabs)
            {
                var prefab = prefabReseau != null ? prefabReseau.Prefab : null;
                if (prefab == null)
                {
                    continue;
                }
                var sources = new List<AudioSource>();
                foreach (var src in prefab.GetComponentsInChildren<AudioSource>(true))
                {
                    // Only sources that would start at load with no clip are candidates, and
                    // prefabs with none are skipped.
                    if (src != null && src.playOnAwake && src.clip == null)
                    {
                        sources.Add(src);
                    }
                }
                if (sources.Count == 0)
                {
                    continue;
                }
                string script = null;
                foreach (var comportement in prefab.GetComponentsInChildren<Behaviour>(true))
                {
                    // The first behaviour outside Unity namespaces and Surs makes the whole prefab
                    // be left as is. For example, a prefab with only NetworkObject and
                    // InteractTrigger goes on to the per-source check.
                    if (comportement != null && !DeUnity(comportement.GetType()) && !Surs.Contains(comportement.GetType().Name))
                    {
                        script = comportement.GetType().Name;
                        break;
                    }
                }
                if (script != null)
                {
                    laissees.Add(prefab.name + " (" + script + ")");
                    continue;
                }
                foreach (var src in sources)
                {
                    // A source held by a field keeps play-on-awake, since that script may give it
                    // a clip.
                    var reference = Reference(prefab, src);
                    if (reference != null)
                    {
                        laissees.Add(prefab.name + "/" + src.name + " (donnée à " + reference + ")");
                    }
                    else
                    {
                        src.playOnAwake = false;
                        eteintes.Add(prefab.name + "/" + src.name);
                    }
                }
            }
            if (eteintes.Count > 0)
            {
                Plugin.Log.LogInfo("Sources sans son réglées pour jouer au réveil, plus lancées (" + eteintes.Count.ToString() + ") : " +
                    string.Join(", ", eteintes.ToArray()) + " (contenu du mod ; avant : « Only custom filters can be played », B-344).");
            }
            if (laissees.Count > 0)
            {
                Plugin.Log.LogInfo("Sources sans son au réveil laissées (un script de l'objet peut leur donner un son) : " + string.Join(", ", laissees.ToArray()) + " (B-344).");
            }
            // Summary for the caller, for example "3 éteintes, 1 laissées" when three sources were
            // switched off and one was left.
            return eteintes.Count.ToString() + " éteintes, " + laissees.Count.ToString() + " laissées";
        }
        catch (System.Exception e)
        {
            // Any exception stops the whole pass, and sources already switched off before it stay
            // switched off.
            Plugin.Log.LogWarning("Sources sans son au réveil : " + e.Message + " (B-344).");
            return "erreur";
        }
    }
}
