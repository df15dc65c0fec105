using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // LethalCCTV, à la première mise au point de caméra
    // (« MonitorFocus.EnsureProvidedFocusAudioLoading »), lance le chargement des sons de mise au
    // point. Quand le bootstrap du mod (« SurveillanceBootstrap ») existe mais est inactif, on lance
    // nous-mêmes « LoadProvidedFocusAudio » comme coroutine du plugin. Si le chargement a déjà été
    // lancé, ou si le bootstrap est absent ou actif, le code natif tourne tel quel.
    internal static class Y4NGZFocusAudioFix
    {
        private static FieldInfo _started;
        private static FieldInfo _bootstrap;
        private static MethodInfo _load;

        internal static bool Apply(Harmony h)
        {
            var focus = TypeIndex.Find("Y4NGZCompany.ShipSystems.Surveillance.MonitorFocus");
            var boot = TypeIndex.Find("Y4NGZCompany.Bootstrap.SurveillanceBootstrap");
            if (focus == null || boot == null) return false;
            var m = AccessTools.Method(focus, "EnsureProvidedFocusAudioLoading", Type.EmptyTypes);
            _started = AccessTools.Field(focus, "_providedFocusAudioLoadStarted");
            _bootstrap = AccessTools.Field(boot, "Instance");
            _load = AccessTools.Method(focus, "LoadProvidedFocusAudio", Type.EmptyTypes);
            // Prefix reads the fields and calls the loader with no instance and casts the results.
            // That is why both fields and the loader must be static and correctly typed.
            if (m == null || _started == null || !_started.IsStatic || _started.FieldType != typeof(bool)
                || _bootstrap == null || !_bootstrap.IsStatic || _load == null || !_load.IsStatic
                || !typeof(IEnumerator).IsAssignableFrom(_load.ReturnType)) return false;
            h.Patch(m, prefix: new HarmonyMethod(typeof(Y4NGZFocusAudioFix), nameof(Prefix)));
            return true;
        }

        private static bool Prefix()
        {
            try
            {
                // Once the flag is set, the native code runs unchanged.
                if ((bool)_started.GetValue(null)) return true;
                var b = _bootstrap.GetValue(null) as MonoBehaviour;
                if (b == null || b.isActiveAndEnabled) return true; // bootstrap absent ou actif : code natif
                var owner = Plugin.Instance;
                // With no active plugin to host the coroutine, the native code runs.
                if (owner == null || !owner.isActiveAndEnabled) return true;
                // The flag is set before starting, so a later call takes the native path instead
                // of starting a second load.
                _started.SetValue(null, true);
                // Unity cannot start a coroutine on an inactive object, so the load runs on the
                // plugin's MonoBehaviour.
                owner.StartCoroutine((IEnumerator)_load.Invoke(null, null));
                Plugin.Log.LogInfo("LethalCCTV : sons de mise au point du terminal chargés par PeldaRex (terminal inactif à ce moment).");
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("LethalCCTV : chargement des sons du terminal non corrigé (" + e.Message + ").");
                return true;
            }
        }
    }
}
