/*
 * Ends a cutscene from outside its own coroutine. Apply caches reflection handles on the cutscene
 * manager and wraps the coroutine returned by DoCutscene in a StoppableRoutine stored per manager.
 * A check before each Update looks for a playing cutscene whose camera transform is gone. A check
 * before StartOfRound disconnects or is destroyed looks for any cutscene still playing. Both
 * checks call End, which stops the stored wrapper, swaps the cameras back, resets the manager's
 * fields, and restores sound, player death and input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex;

// LCCutscene baisse le son pendant chaque cinématique et doit le remettre quand elle finit.
// Quand la caméra de la cinématique disparaît avec la lune, elle ne se terminait plus et plantait à chaque image.
// Cinématique toujours en cours au retour au vaisseau ou à la déconnexion, la vue et les mouvements restaient coincés jusqu'à la fin de son attente (environ 2 min).
internal static class LCCutsceneEndFix
{
    private static Type _mgr, _cut;
    /// <summary>
    /// Filled by Apply; only _playing, _current, _camTransform and _camera are required, and every
    /// use of the others is guarded against null.
    /// </summary>
    private static FieldInfo _playing, _sceneType, _current, _sceneTime, _sinceStart, _inTrans, _outTrans, _transTime, _fade, _onEnd;
    private static PropertyInfo _camera, _instance, _camTransform, _allowMove;

    /// <summary>
    /// Follows playerInput.actions by reflection and returns silently if any link is missing; the
    /// false argument makes FindAction return null for an unknown name instead of throwing, so such
    /// names are skipped.
    /// </summary>
    private static void EnableActions(params string[] names)
    {
        object pi = IngamePlayerSettings.Instance != null ? AccessTools.Field(typeof(IngamePlayerSettings), "playerInput")?.GetValue(IngamePlayerSettings.Instance) : null;
        object actions = pi != null ? AccessTools.Property(pi.GetType(), "actions")?.GetValue(pi) : null;
        if (actions == null) return;
        MethodInfo find = AccessTools.Method(actions.GetType(), "FindAction", new[] { typeof(string), typeof(bool) });
        foreach (string n in names)
        {
            object act = find?.Invoke(actions, new object[] { n, false });
            if (act != null) AccessTools.Method(act.GetType(), "Enable")?.Invoke(act, null);
        }
    }

    /// <summary>
    /// Keyed by manager instance; a later DoCutscene on the same manager replaces the entry, and
    /// End removes it.
    /// </summary>
    private static readonly Dictionary<object, StoppableRoutine> _routines = new Dictionary<object, StoppableRoutine>();

    internal static bool Apply(Harmony h)
    {
        _mgr = TypeIndex.Find("LCCutscene.CutsceneManager");
        _cut = TypeIndex.Find("LCCutscene.Cutscene");
        if (_mgr == null || _cut == null) return false;
        _playing = AccessTools.Field(_mgr, "<cutscenePlaying>k__BackingField");
        _sceneType = AccessTools.Field(_mgr, "sceneType");
        _current = AccessTools.Field(_mgr, "currentCutscene");
        _sceneTime = AccessTools.Field(_mgr, "currentSceneTime");
        _sinceStart = AccessTools.Field(_mgr, "timeSinceStart");
        _inTrans = AccessTools.Field(_mgr, "inTransition");
        _outTrans = AccessTools.Field(_mgr, "OutTransition");
        _transTime = AccessTools.Field(_mgr, "transitionTime");
        _fade = AccessTools.Field(_mgr, "fadeVolume");
        _onEnd = AccessTools.Field(_mgr, "OnSceneEnd");
        _camera = AccessTools.Property(_mgr, "CutsceneCamera");
        _instance = AccessTools.Property(_mgr, "Instance");
        _camTransform = AccessTools.Property(_cut, "CameraTransform");
        _allowMove = AccessTools.Property(_cut, "AllowPlayerMovement");
        MethodInfo upd = AccessTools.Method(_mgr, "Update");
        MethodInfo dc = AccessTools.Method(_mgr, "DoCutscene", new[] { _cut });
        // A missing required member returns false before any patch is made, so no partial set is
        // installed; the two StartOfRound hooks are optional.
        if (_playing == null || _current == null || _camTransform == null || _camera == null || upd == null || dc == null) return false;

        h.Patch(dc, postfix: new HarmonyMethod(typeof(LCCutsceneEndFix), nameof(WrapPostfix)));
        h.Patch(upd, prefix: new HarmonyMethod(typeof(LCCutsceneEndFix), nameof(UpdatePrefix)));
        HarmonyMethod leave = new HarmonyMethod(typeof(LCCutsceneEndFix), nameof(LeavePrefix));
        MethodInfo disc = AccessTools.Method(typeof(StartOfRound), "OnLocalDisconnect");
        MethodInfo des = AccessTools.Method(typeof(StartOfRound), "OnDestroy");
        if (disc != null) h.Patch(disc, prefix: leave);
        if (des != null) h.Patch(des, prefix: leave);
        return true;
    }

    /// <summary>
    /// The wrapper has no stop condition, so it stops only when End sets Done.
    /// </summary>
    private static void WrapPostfix(object __instance, ref IEnumerator __result)
    {
        if (__result == null) return;
        StoppableRoutine w = new StoppableRoutine(__result, null, null);
        _routines[__instance] = w;
        __result = w;
    }

    /// <summary>
    /// A null manager counts as not playing.
    /// </summary>
    private static bool Playing(object mgr) => mgr != null && (bool)_playing.GetValue(mgr);

    private static void UpdatePrefix(object __instance)
    {
        try
        {
            if (!Playing(__instance)) return;
            object cut = _current.GetValue(__instance);
            object type = _sceneType != null ? _sceneType.GetValue(__instance) : null;
            // Only a scene type whose integer value is 0 is checked; a null cutscene or type
            // leaves Update alone.
            if (cut == null || type == null || Convert.ToInt32(type) != 0) return;
            // Casting with as and comparing to null uses Unity's equality, so a destroyed
            // transform counts as gone.
            if (_camTransform.GetValue(cut, null) as Transform != null) return;    // la caméra de la cinématique existe toujours
            End(__instance, cut, "sa caméra a disparu avec la lune (" + LevelName() + ")");
        }
        catch (Exception e) { Plugin.Log.LogWarning("LCCutscene : vérification de la cinématique impossible (" + e.Message + ")."); }
    }

    private static void LeavePrefix()
    {
        try
        {
            // A missing Instance property or a null instance means there is nothing to end.
            object mgr = _instance != null ? _instance.GetValue(null, null) : null;
            if (mgr == null || !Playing(mgr)) return;
            End(mgr, _current.GetValue(mgr), "fin de la partie ou déconnexion pendant la cinématique");
        }
        catch (Exception e) { Plugin.Log.LogWarning("LCCutscene : fin de cinématique à la déconnexion impossible (" + e.Message + ")."); }
    }

    private static string LevelName()
    {
        StartOfRound s = StartOfRound.Instance;
        return s != null && s.currentLevel != null ? s.currentLevel.PlanetName : "?";
    }

    /// <summary>
    /// Setting Done first makes the wrapper's next MoveNext return false, so the cutscene coroutine
    /// takes no more steps; the manager's fields are reset before OnSceneEnd is raised, so
    /// subscribers see it idle.
    /// </summary>
    private static void End(object mgr, object cut, string why)
    {
        if (_routines.TryGetValue(mgr, out StoppableRoutine r))
        {
            r.Done = true;
            _routines.Remove(mgr);
        }
        Camera cam = _camera.GetValue(mgr, null) as Camera;
        if (cam != null && cam.enabled) cam.enabled = false;
        PlayerControllerB lp = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (lp != null && lp.gameplayCamera != null && !lp.gameplayCamera.enabled) lp.gameplayCamera.enabled = true;
        _playing.SetValue(mgr, false);
        _sceneTime?.SetValue(mgr, 0f);
        _sceneType?.SetValue(mgr, null);
        _sinceStart?.SetValue(mgr, 0f);
        _inTrans?.SetValue(mgr, false);
        _outTrans?.SetValue(mgr, false);
        _transTime?.SetValue(mgr, 0f);
        object fade = _fade != null ? _fade.GetValue(mgr) : null; // son coupé sans jamais remonter : le jeu restait muet pour toujours
        if (fade is UnityEngine.Object fo && fo != null) AccessTools.Field(fade.GetType(), "weight")?.SetValue(fade, 0f);
        // OnSceneEnd is read as a static field; a failing subscriber is only logged, so player
        // death and input below are still restored.
        try { (_onEnd?.GetValue(null) as EventHandler)?.Invoke(mgr, EventArgs.Empty); }
        catch (Exception e) { Plugin.Log.LogWarning("LCCutscene : un abonné à la fin de cinématique a planté (" + e.Message + ")."); }
        if (StartOfRound.Instance != null && !StartOfRound.Instance.allowLocalPlayerDeath) StartOfRound.Instance.allowLocalPlayerDeath = true;
        bool moveAllowed;
        // A null cutscene, a missing property or a throwing getter counts as movement not allowed,
        // which re-enables Move, Jump and Look.
        try { moveAllowed = cut != null && _allowMove != null && (bool)_allowMove.GetValue(cut, null); }
        catch (Exception) { moveAllowed = false; }
        if (!moveAllowed) EnableActions("Move", "Jump", "Look");
        Plugin.Log.LogWarning("LCCutscene : cinématique terminée proprement : " + why +
                              " (avant : vue et mouvements bloqués jusqu'à la fin de son attente, environ 2 min, et une erreur à chaque image).");
    }
}
