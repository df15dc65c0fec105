using System.Collections;
using System.Collections.Generic;
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeldaRex
{
    /// « ZERO LENGTH COMPUTE BUFFER » / « Thread group size must be above zero » sur la lune End (DepthOfField.cs, Image Effects Unity).
    /// Cause : une caméra active déclare une image de rendu minuscule (ici 2×2) ; son passage de profondeur de champ
    /// n'arrive pas allouer ses tampons. Les ~2 500 erreurs par minute ne sont qu'un bruit de log, mais la caméra est morte.
    /// Correctif du symptôme : on n'éteint que les caméras actives dont l'image de rendu fait moins de 8 px de côté,
    /// les autres réglages des caméras ne sont pas touchés.
    internal static class TinyCameraDofFix
    {
        /// <summary>
        /// Instance IDs already logged. A camera turned back on is turned off again on the next
        /// scan but logged only once.
        /// </summary>
        private static readonly HashSet<int> _done = new HashSet<int>();

        internal static bool Apply(Harmony h)
        {
            // Scans on load, then 0.5 s and 3.5 s later, for cameras set up after the scene loads.
            SceneManager.sceneLoaded += (_, __) =>
            {
                FixNow();
                if (Plugin.Instance != null)
                    Plugin.Instance.StartCoroutine(ScanSoon());
            };
            // Une caméra créée après coup également : on se rafraîchit à chaque erreur du genre.
            Application.logMessageReceived += (c, st, t) =>
            {
                // Plain logs are ignored; only warnings, errors and exceptions can trigger a scan.
                if (t == LogType.Log)
                    return;
                // Match is ordinal and case-sensitive. FixNow's own warning contains neither
                // phrase, so it cannot trigger another scan.
                if (c != null && (c.IndexOf("zero length compute buffer", StringComparison.Ordinal) >= 0 ||
                                  c.IndexOf("Thread group size must be above zero", StringComparison.Ordinal) >= 0))
                    FixNow();
            };
            FixNow();
            return true;
        }

        private static IEnumerator ScanSoon()
        {
            yield return new WaitForSeconds(0.5f);
            FixNow();
            yield return new WaitForSeconds(3f);
            FixNow();
        }

        private static void FixNow()
        {
            try
            {
                // This also returns assets and inactive objects; the scene test below drops those
                // outside a loaded scene.
                var cams = Resources.FindObjectsOfTypeAll<Camera>();
                for (int i = 0; i < cams.Length; i++)
                {
                    var c = cams[i];
                    if (c == null || !c.gameObject.scene.IsValid() || !c.enabled)
                        continue;
                    var rt = c.targetTexture;
                    // Cameras without a target texture are never touched. 2×2 or 8×4 is turned
                    // off, 8×8 is kept.
                    if (rt == null || (rt.width >= 8 && rt.height >= 8))
                        continue;
                    c.enabled = false;
                    if (_done.Add(c.GetInstanceID()))
                    {
                        string path = c.name;
                        var p = c.transform.parent;
                        // Builds the full hierarchy path, for example "Root/Child/Cam".
                        while (p != null)
                        {
                            path = p.name + "/" + path;
                            p = p.parent;
                        }
                        Plugin.Log.LogInfo("Caméra « " + path + " » éteinte : elle dessinait la scène dans une image de " +
                            rt.width + "×" + rt.height + " (« " + rt.name + " ») que rien n'affiche ; " +
                            "avant : ≈ 2 500 erreurs de rendu par minute (lune End).");
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Caméras à image minuscule : réglage impossible (" + e.Message + ").");
            }
        }
    }
}
