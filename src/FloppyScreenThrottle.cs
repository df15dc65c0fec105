using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// Les caméras de l'écran du lecteur de disquettes (« Floppy Reader », Diversity)
    /// rendent dans une RenderTexture. Elles ne sont plus rendues qu'`Fps` fois par
    /// seconde, et seulement quand la caméra active est à moins de 15 m.
    /// Les caméras sont recherchées toutes les 3 s ; OnDestroy les rallume toutes.
    /// </summary>
    internal static class FloppyScreenThrottle
    {
        /// <summary>
        /// Renders per second for each screen camera; 10 means one render every 0.1 s. Zero or less
        /// leaves the patch off.
        /// </summary>
        internal static float Fps = 10f;
        private static GameObject _runner;

        internal static bool Apply(Harmony h)
        {
            if (Fps <= 0f) return false;
            MethodInfo start = AccessTools.Method(typeof(StartOfRound), "Start");
            if (start == null) return false;
            h.Patch(start, postfix: new HarmonyMethod(typeof(FloppyScreenThrottle), "EnsureRunner"));
            // Partie déjà lancée quand le correctif s'applique : démarrer maintenant.
            if (StartOfRound.Instance != null) EnsureRunner();
            return true;
        }

        private static void EnsureRunner()
        {
            // StartOfRound.Start runs every round, but only the first call builds the runner,
            // which then survives scene loads.
            if (_runner != null) return;
            _runner = new GameObject("PeldaRex.EcranDisquettes");
            UnityEngine.Object.DontDestroyOnLoad(_runner);
            _runner.hideFlags = HideFlags.HideAndDontSave;
            _runner.AddComponent<FloppyScreenRunner>();
        }
    }

    /// <summary>Le gérant du rythme (voir FloppyScreenThrottle.EnsureRunner).</summary>
    internal sealed class FloppyScreenRunner : MonoBehaviour
    {
        private readonly List<Camera> _cams = new List<Camera>();
        private readonly Dictionary<Camera, float> _next = new Dictionary<Camera, float>();
        private float _scan;
        private bool _said;

        private void Update()
        {
            float now = Time.realtimeSinceStartup;

            if (now >= _scan)
            {
                // Rescan every 3 s. Destroyed cameras are dropped first, and Contains stops the
                // same camera being added twice.
                _scan = now + 3f;
                _cams.RemoveAll(c => c == null);
                foreach (Camera c in Camera.allCameras)
                {
                    if (c == null || c.targetTexture == null || c.transform.parent == null) continue;
                    if (!c.transform.parent.name.StartsWith("Floppy Reader")) continue;
                    if (_cams.Contains(c)) continue;
                    _cams.Add(c);
                    if (!_said)
                    {
                        _said = true;
                        Plugin.Log.LogInfo("Écran du lecteur de disquettes (Diversity) : redessiné " + FloppyScreenThrottle.Fps + " fois par seconde quand un joueur est à côté (avant : à chaque image).");
                    }
                }
            }
            if (_cams.Count == 0) return;

            StartOfRound sor = StartOfRound.Instance;
            Camera view = sor != null ? sor.activeCamera : null;
            foreach (Camera cam in _cams)
            {
                if (cam == null) continue;
                // Caméra allumée : on l'éteint, elle ne rendra qu'au prochain passage.
                if (cam.enabled) { cam.enabled = false; continue; }
                if (view == null ||
                    (view.transform.position - cam.transform.position).sqrMagnitude >= 225f) continue;
                // A camera with no entry gets due = 0, so its first pass is immediate.
                _next.TryGetValue(cam, out float due);
                if (now < due) continue;
                _next[cam] = now + 1f / FloppyScreenThrottle.Fps;
                cam.enabled = true; // un passage
            }
        }

        /// <summary>
        /// Tracked cameras are switched back on so the screens keep updating after the runner is
        /// gone.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Camera cam in _cams)
            {
                if (cam != null) cam.enabled = true;
            }
        }
    }
}
