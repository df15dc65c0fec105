using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeldaRex
{
    /// <summary>
    /// Celestial Tint place sous Environment/SpaceProps/Planets des planètes dont les soleils
    /// directionnels projettent des ombres. Un seul soleil peut projeter des ombres ; sinon le
    /// jeu écrit une erreur à chaque image. Un objet caché retire ces ombres, après chaque
    /// chargement de scène et chaque fois que la liste des planètes change.
    /// </summary>
    internal static class CelestialTintShadowFix
    {
        private static GameObject _runner;
        internal static bool Apply(HarmonyLib.Harmony h)
        {
            if (TypeIndex.Find("CelestialTintLoader") == null)
            {
                return false;
            }
            if (_runner == null)
            {
                // Created once, kept across scene loads, and hidden from the hierarchy and from
                // saving.
                _runner = new GameObject("PeldaRex.CelestialTint");
                UnityEngine.Object.DontDestroyOnLoad(_runner);
                _runner.hideFlags = HideFlags.HideAndDontSave;
                _runner.AddComponent<CelestialTintShadowRunner>();
            }
            return true;
        }
    }

    internal sealed class CelestialTintShadowRunner : MonoBehaviour
    {
        private GameObject _planets;
        private float _nextFind;
        private float _nextScan;
        private float _eagerUntil;
        private int _signature;
        private int _said;
        private readonly List<Light> _lights = new List<Light>();

        private void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        // Après un chargement de scène, les planètes sont cherchées à chaque image pendant 15 s.
        private void OnSceneLoaded(Scene s, LoadSceneMode m)
        {
            _eagerUntil = Time.unscaledTime + 15f;
        }

        private void LateUpdate()
        {
            if (Plugin.Instance == null)
            {
                // Removes itself once the plugin is gone.
                Destroy(gameObject);
                return;
            }
            try
            {
                if (_planets == null)
                {
                    // Outside the 15 s after a scene load, the search runs at most once per
                    // second.
                    if (Time.unscaledTime < _nextFind && Time.unscaledTime > _eagerUntil)
                    {
                        return;
                    }
                    _nextFind = Time.unscaledTime + 1f;
                    _planets = GameObject.Find("Environment/SpaceProps/Planets");
                    if (_planets == null)
                    {
                        return;
                    }
                    // Reset so the first pass on a newly found Planets object always reads the
                    // lights.
                    _signature = 0;
                }
                if (!_planets.activeInHierarchy)
                {
                    return;
                }
                // Signature des planètes présentes et actives : on ne relit les lumières que
                // si elle change, ou au plus une fois par seconde.
                Transform root = _planets.transform;
                int signature = root.childCount;
                for (int i = 0; i < root.childCount; i++)
                {
                    Transform child = root.GetChild(i);
                    // Instance IDs and activeSelf make the value change when a planet is added,
                    // removed, swapped or toggled. Wrapping of the int does not matter, since only
                    // equality is checked.
                    signature = signature * 31 + child.GetInstanceID() + (child.gameObject.activeSelf ? 1 : 0);
                }
                if (signature == _signature && Time.unscaledTime < _nextScan)
                {
                    return;
                }
                _signature = signature;
                _nextScan = Time.unscaledTime + 1f;
                // Includes inactive children, so a planet's sun is handled before it shows. The
                // list is reused between scans.
                _planets.GetComponentsInChildren(true, _lights);
                foreach (Light sun in _lights)
                {
                    if (sun == null || sun.type != LightType.Directional || sun.shadows == LightShadows.None)
                    {
                        continue;
                    }
                    sun.shadows = LightShadows.None;
                    // At most 10 log lines over the runner's life; shadows are still removed after
                    // that.
                    if (_said++ < 10)
                    {
                        Transform planet = sun.transform;
                        // Walks up to the direct child of Planets, whose name is taken as the
                        // planet's.
                        while (planet.parent != null && planet.parent != root)
                        {
                            planet = planet.parent;
                        }
                        Plugin.Log.LogInfo("Celestial Tint : ombres retirées au soleil « " + sun.name
                            + " » de la planète « " + planet.name
                            + " » (un seul soleil peut projeter des ombres ; sinon le jeu écrit une erreur à chaque image).");
                    }
                }
            }
            catch (System.Exception)
            {
                // une erreur ici ne doit pas gêner le jeu
            }
        }
    }
}
