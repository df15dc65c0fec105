/*
 * Installs Harmony prefixes on three types that are loaded at runtime and looked up by name
 * through TypeIndex, and that misbehave when they run before voice chat or the local player
 * exists. Each Apply method resolves its targets and returns false without patching if any target
 * is missing; otherwise it stores the MethodInfo or delegate in a static field for its prefix. Two
 * of the prefixes skip the original and start a coroutine on the same object. The coroutine polls
 * once per frame for up to 60 real seconds, then re-invokes the stored method by reflection. The
 * third prefix runs only the inherited Update until the player exists.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{

    // 1) Mirage — le chat vocal (Dissonance) peut ne pas être encore prêt pendant l'arrivée ; la
    //    préparation de chaque voix de monstre est alors différée jusqu'à ce qu'il le soit.
    internal static class JoinTimingFixes
    {
        /// <summary>
        /// ApplyMirage sets both fields, and it installs the patch only after both are found, so
        /// the prefix and the retry coroutine can use them without null checks.
        /// </summary>
        private static MethodInfo _getDissonance, _mimicAwake;
        /// <summary>
        /// Counts deferrals for the whole run and is never reset, so the info message is written
        /// only for the first deferred voice.
        /// </summary>
        private static int _mirageDeferred;

        internal static bool ApplyMirage(Harmony h)
        {
            var dissType = TypeIndex.Find("Mirage.Hook.Dissonance");
            var mimicType = TypeIndex.Find("Mirage.Unity.MimicVoice+MimicVoice"); // classe imbriquée
            _getDissonance = dissType == null ? null : AccessTools.Method(dissType, "getDissonance", Type.EmptyTypes);
            _mimicAwake = mimicType == null ? null : AccessTools.Method(mimicType, "Awake", Type.EmptyTypes);
            if (_getDissonance == null || _mimicAwake == null) return false;
            h.Patch(_mimicAwake, prefix: new HarmonyMethod(typeof(JoinTimingFixes),
                nameof(MimicAwakePrefix)));
            return true;
        }

        private static bool DissonanceReady()
        {
            // The getter is invoked as a static method. The result is cast to UnityEngine.Object,
            // so the != uses Unity's overloaded operator, and a destroyed object counts as not
            // ready, just like null.
            try { return _getDissonance.Invoke(null, null) as UnityEngine.Object != null; }
            catch { return true; } // illisible : comportement d'origine
        }

        private static bool MimicAwakePrefix(MonoBehaviour __instance)
        {
            // The original Awake also runs on a null or inactive instance, because StartCoroutine
            // cannot run on an inactive object.
            if (DissonanceReady() || __instance == null || !__instance.gameObject.activeInHierarchy)
                return true;
            _mirageDeferred++;
            if (_mirageDeferred == 1)
                Plugin.Log.LogInfo("Mirage : chat vocal pas encore prêt pendant l'arrivée, voix " +
                    "des monstres préparée dès qu'il l'est.");
            // Returning false skips the original Awake; the coroutine calls it later instead.
            __instance.StartCoroutine(RetryMimicAwake(__instance));
            return false;
        }

        private static IEnumerator RetryMimicAwake(MonoBehaviour voice)
        {
            // Waits at most 60 seconds of unscaled real time, checking once per frame. If the time
            // runs out before voice chat is ready, Awake is never run for this instance.
            float end = Time.realtimeSinceStartup + 60f;
            while (!DissonanceReady() && Time.realtimeSinceStartup < end) yield return null;
            // The null test uses Unity's equality, so a voice object destroyed while waiting also
            // ends the retry.
            if (voice == null || !DissonanceReady()) yield break;
            try { _mimicAwake.Invoke(voice, null); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Mirage : voix non préparée (" +
                    (e.InnerException ?? e).Message + ").");
            }
        }

        // 2) WesleysInteriorTools — l'événement Steam est différé jusqu'à ce que le joueur local existe.
        internal static bool ApplyWesley(Harmony h)
        {
            var type = TypeIndex.Find("WesleysInteriorTools.Features.SteamIdEvent");
            _runEvent = type == null ? null : AccessTools.Method(type, "RunEvent", Type.EmptyTypes);
            if (_runEvent == null) return false;
            h.Patch(_runEvent, prefix: new HarmonyMethod(typeof(JoinTimingFixes),
                nameof(RunEventPrefix)));
            return true;
        }

        private static MethodInfo _runEvent;

        private static bool LocalPlayerReady
        {
            get
            {
                return GameNetworkManager.Instance != null &&
                       GameNetworkManager.Instance.localPlayerController != null;
            }
        }

        /// <summary>
        /// Unlike the voice prefix, this one skips the original even on an inactive object; no
        /// retry is scheduled in that case, so the event does not run for that call.
        /// </summary>
        private static bool RunEventPrefix(MonoBehaviour __instance)
        {
            if (LocalPlayerReady) return true;
            if (__instance != null && __instance.gameObject.activeInHierarchy)
                __instance.StartCoroutine(RetryRunEvent(__instance));
            return false;
        }

        private static IEnumerator RetryRunEvent(MonoBehaviour ev)
        {
            float end = Time.realtimeSinceStartup + 60f;
            while (!LocalPlayerReady && Time.realtimeSinceStartup < end) yield return null;
            if (ev == null || !LocalPlayerReady) yield break;
            try { _runEvent.Invoke(ev, null); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("WesleysInteriorTools : événement Steam non lancé (" +
                    (e.InnerException ?? e).Message + ").");
            }
        }

        // 3) HeavyItemSCPs, SCP-178 — tant que le joueur local n'existe pas, seule la mise à jour
        //    héritée de l'objet tourne.
        internal static bool ApplyScp178(Harmony h)
        {
            var type = TypeIndex.Find("HeavyItemSCPs.SCP.SCP178.SCP178Behavior");
            var own = type == null ? null : AccessTools.DeclaredMethod(type, "Update", Type.EmptyTypes);
            var baseU = type == null || type.BaseType == null ? null
                : AccessTools.Method(type.BaseType, "Update", Type.EmptyTypes);
            // The type's own Update and its base Update must both exist, and the type must derive
            // from GrabbableObject, because the prefix receives a GrabbableObject and passes it to
            // the base method through a delegate.
            if (own == null || baseU == null || !typeof(GrabbableObject).IsAssignableFrom(type))
                return false;
            // With virtualCall false, Harmony builds an open-instance delegate that calls the base
            // Update directly, so it does not dispatch back into the patched override.
            _scp178Base = AccessTools.MethodDelegate<Action<GrabbableObject>>(baseU, null, false);
            h.Patch(own, prefix: new HarmonyMethod(typeof(JoinTimingFixes),
                nameof(Scp178Prefix)));
            return true;
        }

        private static Action<GrabbableObject> _scp178Base;
        private static bool _scp178Logged;

        private static bool Scp178Prefix(GrabbableObject __instance)
        {
            if (LocalPlayerReady) return true;
            // While no local player exists, each frame runs only the inherited update and skips
            // the object's own Update.
            _scp178Base(__instance);
            if (!_scp178Logged)
            {
                _scp178Logged = true;
                Plugin.Log.LogInfo("HeavyItemSCPs : SCP-178 attend que le joueur soit relié à " +
                    "son personnage (arrivée en cours) ; il tombe au sol normalement en attendant. " +
                    "Message affiché une seule fois.");
            }
            return false;
        }
    }
}
