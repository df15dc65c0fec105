/*
 * Reads depth-of-field settings without changing anything. Apply resolves the Volume, DepthOfField
 * and VolumeParameter types by name and, only if all three exist, subscribes to scene loads and to
 * Unity's log. Each newly named scene has its volumes scanned at load, and all active volumes are
 * scanned again eight seconds later through a coroutine on the plugin instance. Both passes feed
 * Describe, which logs the overridden parameters of each depth-of-field component. Separately, the
 * first two non-Log messages mentioning a zero length compute buffer each trigger a dump of every
 * camera.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeldaRex
{
    // Diagnostic en lecture seule du flou de profondeur : rien n'est posé ni changé. Consigne, pour
    // chaque volume des scènes chargées, les réglages changés de son effet de flou de profondeur, et
    // relève les caméras sur les premières erreurs « zero length compute buffer ».
    internal static class DepthOfFieldDiag
    {
        /// <summary>
        /// Scene names already scanned; a scene loaded again under the same name is skipped.
        /// </summary>
        private static readonly HashSet<string> _done = new HashSet<string>();
        /// <summary>
        /// Instance IDs of volumes described by the delayed pass. Only that pass fills this set, so
        /// each volume appears in the delayed passes once across all scenes, even if the load-time
        /// pass already described it.
        /// </summary>
        private static readonly HashSet<int> _seenVolumes = new HashSet<int>();
        private static Type _volume, _dof, _volParam;
        /// <summary>
        /// Number of camera dumps so far; OnLog stops after two.
        /// </summary>
        private static int _camDumps;

        internal static bool Apply(Harmony h)
        {
            _volume = TypeIndex.Find("UnityEngine.Rendering.Volume");
            _dof = TypeIndex.Find("UnityEngine.Rendering.HighDefinition.DepthOfField");
            _volParam = TypeIndex.Find("UnityEngine.Rendering.VolumeParameter");
            // If any of the three types is missing, nothing is subscribed and false is returned.
            if (_volume == null || _dof == null || _volParam == null) return false;
            SceneManager.sceneLoaded += OnSceneLoaded;
            Application.logMessageReceived += OnLog;
            return true;
        }

        private static void OnLog(string condition, string stack, LogType type)
        {
            // Plain Log messages are ignored, so only warnings, errors, asserts and exceptions can
            // trigger a dump.
            if (_camDumps >= 2 || type == LogType.Log || condition == null) return;
            if (condition.IndexOf("zero length compute buffer", StringComparison.Ordinal) < 0) return;
            // This is counted before the dump, so a dump that throws still uses up one of the two.
            _camDumps++;
            try
            {
                List<string> all = new List<string>();
                foreach (Camera c in Camera.allCameras)
                {
                    if (c == null) continue;
                    RenderTexture target = c.targetTexture;
                    Component hd = c.GetComponent(TypeIndex.Find("UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData"));
                    // Read by reflection from the HD camera data; this is null when that component
                    // is absent.
                    object custom = hd != null ? AccessTools.Field(hd.GetType(), "customRenderingSettings")?.GetValue(hd) : null;
                    all.Add("« " + PathOf(c.transform) + " » " + c.pixelWidth + "×" + c.pixelHeight
                        + (target != null ? ", image cible " + target.name + " " + target.width + "×" + target.height : ", écran")
                        + ", physique=" + c.usePhysicalProperties + ", réglages propres=" + custom
                        + ", profondeur " + c.depth + ", couches " + c.cullingMask);
                }
                Plugin.Log.LogWarning("Diagnostic flou de profondeur : 1re erreur « zero length compute buffer » (scène "
                    + SceneManager.GetActiveScene().name + ") ; " + all.Count + " caméra(s) active(s) :\n  " + string.Join("\n  ", all.ToArray()));
            }
            catch (Exception exc) { Plugin.Log.LogWarning("Diagnostic flou de profondeur : relevé des caméras impossible (" + exc.Message + ")."); }
        }

        private static string PathOf(Transform t)
        {
            string p = t.name;
            // Walks up to the root, prefixing each parent's name: a camera Cam under Player under
            // Root gives Root/Player/Cam.
            for (Transform q = t.parent; q != null; q = q.parent) p = q.name + "/" + p;
            return p;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            try
            {
                // HashSet.Add returns false for a name already present, so each scene name is
                // scanned at most once.
                if (!_done.Add(scene.name)) return;
                GameObject[] roots = scene.GetRootGameObjects();
                for (int r = 0; r < roots.Length; r++)
                {
                    // Passing true includes inactive children, so disabled volumes are described
                    // too.
                    Component[] all = roots[r].GetComponentsInChildren(_volume, true);
                    for (int i = 0; i < all.Length; i++) Describe(scene.name, all[i]);
                }
                // Un second relevé huit secondes plus tard : ce qui charge ensuite peut ajouter un volume.
                if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(Later(scene.name));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Diagnostic flou de profondeur : lecture impossible (" + ex.Message + ")."); }
        }

        private static IEnumerator Later(string scene)
        {
            yield return new WaitForSeconds(8f);
            // Searches all loaded scenes, not only this one, and returns only active objects.
            UnityEngine.Object[] objs = UnityEngine.Object.FindObjectsOfType(_volume);
            for (int i = 0; i < objs.Length; i++)
            {
                Component v = objs[i] as Component;
                if (v != null && _seenVolumes.Add(v.GetInstanceID())) Describe(scene + " (+8 s, tous les volumes)", v);
            }
        }

        private static void Describe(string scene, Component v)
        {
            // Prefers the profileRef property and falls back to the sharedProfile field; a volume
            // with neither is skipped.
            object profile = AccessTools.Property(_volume, "profileRef")?.GetValue(v, null);
            if (profile == null) profile = AccessTools.Field(_volume, "sharedProfile")?.GetValue(v);
            if (profile == null) return;
            IEnumerable comps = AccessTools.Field(profile.GetType(), "components")?.GetValue(profile) as IEnumerable;
            if (comps == null) return;
            foreach (object c in comps)
            {
                if (c == null || !_dof.IsInstanceOfType(c)) continue;
                // A component without an active field counts as active.
                bool active = (bool)(AccessTools.Field(c.GetType(), "active")?.GetValue(c) ?? true);
                List<string> tuned = new List<string>();
                foreach (FieldInfo f in _dof.GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (!_volParam.IsAssignableFrom(f.FieldType)) continue;
                    object vp = f.GetValue(c);
                    if (vp == null) continue;
                    // Only parameters whose overrideState is true are listed; if that property
                    // can't be read, the parameter counts as not overridden. For example, an
                    // overridden focusDistance of 10 adds focusDistance=10.
                    bool ov = (bool)(AccessTools.Property(vp.GetType(), "overrideState")?.GetValue(vp, null) ?? false);
                    object val = AccessTools.Property(vp.GetType(), "value")?.GetValue(vp, null);
                    if (ov) tuned.Add(f.Name + "=" + val);
                }
                Behaviour b = (Behaviour)v;
                Plugin.Log.LogInfo("Diagnostic flou de profondeur, scène « " + scene + " », objet « " + v.gameObject.name
                    + " » (volume " + (b.enabled && v.gameObject.activeInHierarchy ? "actif" : "inactif")
                    + ", global=" + AccessTools.Field(_volume, "m_IsGlobal")?.GetValue(v) + ", effet " + (active ? "actif" : "inactif") + ") : "
                    + (tuned.Count > 0 ? string.Join(", ", tuned.ToArray()) : "aucun réglage changé"));
            }
        }
    }
}
