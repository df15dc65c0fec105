/*
 * Takes over the helper that runs an action once a NetworkObject has spawned, but only when the
 * object's GameObject is inactive in the hierarchy. Unity cannot start a coroutine on a behaviour
 * whose GameObject is inactive. The prefix therefore gets the waiting enumerator from the helper's
 * RunActionAfterSpawned, starts it on the plugin's own MonoBehaviour, and skips the original.
 * Active objects, a missing or disabled plugin, and any exception fall through to the original
 * method.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    internal static class DawnOnSpawnFix
    {
        private static MethodInfo _run;
        /// <summary>
        /// Log caps: post-increment means counts 0 through 4 log, so each message appears at most
        /// five times.
        /// </summary>
        private static int _moved, _applied;

        internal static bool Apply(Harmony h)
        {
            Type ext = TypeIndex.Find("Dawn.Utils.NetworkObjectExtensions");
            MethodInfo onSpawn = ext != null ? AccessTools.Method(ext, "OnSpawn", new Type[] { typeof(NetworkObject), typeof(Action) }) : null;
            _run = ext != null ? AccessTools.Method(ext, "RunActionAfterSpawned", new Type[] { typeof(NetworkObject), typeof(Action) }) : null;
            // The return type must be an IEnumerator because Prefix casts the result and hands it
            // to StartCoroutine.
            if (onSpawn == null || _run == null || !_run.IsStatic || !typeof(IEnumerator).IsAssignableFrom(_run.ReturnType)) return false;
            h.Patch(onSpawn, prefix: new HarmonyMethod(typeof(DawnOnSpawnFix), "Prefix"));
            return true;
        }

        private static bool Prefix(NetworkObject __0, Action __1)
        {
            try
            {
                // __0 and __1 are, by position, the NetworkObject and the Action from the
                // signature matched in Apply.
                if (__0 == null || __0.gameObject.activeInHierarchy) return true;
                Plugin p = Plugin.Instance;
                if (p == null || !p.isActiveAndEnabled) return true;
                string name = __0.gameObject.name;
                Action done = __1;
                IEnumerator wait = (IEnumerator)_run.Invoke(null, new object[] { __0, (Action)delegate {
                    if (done != null) done();
                    if (_applied++ < 5) Plugin.Log.LogInfo("DawnLib : données de « " + name + " » (meuble rangé) appliquées.");
                } });
                p.StartCoroutine(wait);
                if (_moved++ < 5) Plugin.Log.LogInfo("DawnLib : « " + name + " » est rangé (inactif) : son attente de chargement tourne sur PeldaRex (avant : « Coroutine couldn't be started », données jamais appliquées).");
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("DawnLib : attente de chargement non déplacée (" + ex.Message + ").");
                return true;
            }
        }
    }
}
