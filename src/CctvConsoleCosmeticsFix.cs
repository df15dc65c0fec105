using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex;

/// <summary>
/// Console de surveillance (<c>MonitorFocus</c>) : pendant la vue, les cosmétiques du joueur local restent rendus.
/// <para>
/// Un composant, posé sur un objet caché et gardé entre les scènes, suit <c>MonitorFocus.IsFocused</c> : à l'entrée dans la vue, chaque rendu du joueur local placé sous un objet dont le nom se termine par <c>(Clone)</c> (hors modèles du joueur) reçoit <see langword="true"/> pour <see cref="UnityEngine.Renderer.forceRenderingOff"/> ; à la sortie, ils sont remis.
/// </para>
/// </summary>
internal static class CctvFocusCosmeticsFix
{
    /// <summary>Getter de <c>MonitorFocus.IsFocused</c>.</summary>
    internal static Func<bool> Focus;

    private static GameObject _runner;

    internal static bool Apply(Harmony h)
    {
        var type = TypeIndex.Find("Y4NGZCompany.ShipSystems.Surveillance.MonitorFocus");
        var prop = type != null ? AccessTools.PropertyGetter(type, "IsFocused") : null;
        if (prop == null)
            return false;
        // The delegate binds the getter directly, which requires IsFocused to be a static property
        // returning bool.
        Focus = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), prop);
        // Only one runner is ever created, even if Apply runs again.
        if (_runner == null)
        {
            _runner = new GameObject("PeldaRex.ConsoleCosmetiques");
            UnityEngine.Object.DontDestroyOnLoad(_runner);
            // DontDestroyOnLoad keeps the runner across scene loads. HideAndDontSave keeps it out
            // of the hierarchy and out of saved scenes.
            _runner.hideFlags = HideFlags.HideAndDontSave;
            _runner.AddComponent<CctvFocusCosmeticsRunner>();
        }
        return true;
    }
}

/// <summary>Cache les cosmétiques du joueur local pendant la vue de la console et les remet à la sortie ; le premier cache est signalé une fois sur <see cref="Plugin.Log"/>.</summary>
internal sealed class CctvFocusCosmeticsRunner : MonoBehaviour
{
    private readonly List<Renderer> _caches = new List<Renderer>();
    private bool _actif;
    private bool _dit;

    private void LateUpdate()
    {
        bool focus;
        // If the getter throws, this frame is skipped and the state is left unchanged.
        try { focus = CctvFocusCosmeticsFix.Focus(); }
        catch
        {
            return;
        }
        // The code acts only when focus changes, so hiding and restoring each run once per
        // transition.
        if (focus == _actif)
            return;
        _actif = focus;
        if (focus)
            Cacher();
        else
            Remettre();
    }

    private void Cacher()
    {
        // The list holds only the renderers hidden during the current view.
        _caches.Clear();
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local == null)
            return;
        foreach (var renderer in local.GetComponentsInChildren<Renderer>(true))
        {
            // Renderers that are already forced off are skipped, so Remettre never turns on one
            // that was hidden elsewhere.
            if (renderer == null || renderer.forceRenderingOff)
                continue;
            // The player's own body and arm models are never hidden.
            if (renderer == local.thisPlayerModel || renderer == local.thisPlayerModelArms
                || renderer == local.thisPlayerModelLOD1 || renderer == local.thisPlayerModelLOD2)
                continue;
            if (!SousUneCopie(renderer.transform, local.transform))
                continue;
            renderer.forceRenderingOff = true;
            _caches.Add(renderer);
        }
        if (!_dit && _caches.Count > 0)
        {
            _dit = true;
            Plugin.Log.LogInfo($"Console LethalCCTV : {_caches.Count} rendu(s) de cosmétiques du joueur local cachés pendant la vue de la console (avant : devant l'écran) ; remis à la sortie.");
        }
    }

    /// <summary>
    /// This walks up from the renderer until it reaches the player root, which is excluded. A
    /// "(Clone)" name on the renderer itself or on any ancestor below the player counts.
    /// </summary>
    private static bool SousUneCopie(Transform t, Transform joueur)
    {
        for (var a = t; a != null && a != joueur; a = a.parent)
            if (a.name.EndsWith("(Clone)", StringComparison.Ordinal))
                return true;
        return false;
    }

    private void Remettre()
    {
        // Les rendus détruits pendant la vue sont sautés.
        foreach (var r in _caches)
            if (r != null)
                r.forceRenderingOff = false;
        _caches.Clear();
    }
}
