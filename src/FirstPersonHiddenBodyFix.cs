/*
 * Prefixes FirstPersonBody.WarnIfBodyRendererDisabled so that, while the visibility registry's
 * IsHidden reports the local player's game object as hidden, the original method is skipped and
 * the bodyDisabledSince timer is reset to zero. Apply finds both types by full name. It installs
 * the prefix only when the method, a float bodyDisabledSince field and an IsHidden(GameObject)
 * overload all exist.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace PeldaRex
{
    // ================================================================
    //  First-Person View : quand le registre de visibilité de
    //  LegaFusionCore (LFCVisibilityRegistry.IsHidden) dit le joueur
    //  local caché, WarnIfBodyRendererDisabled est sauté et son
    //  compteur bodyDisabledSince remis à zéro : pas
    //  d'avertissement « body renderer was disabled by another mod ».
    // ================================================================
    internal static class FirstPersonHiddenBodyFix
    {
        private static FieldInfo _depuis;
        private static MethodInfo _cache;
        private static bool _dit;

        internal static bool Apply(Harmony h)
        {
            Type fpb = TypeIndex.Find("FirstPersonView.FirstPersonBody");
            Type vis = TypeIndex.Find("LegaFusionCore.Registries.LFCVisibilityRegistry");
            MethodInfo m = fpb != null ? AccessTools.Method(fpb, "WarnIfBodyRendererDisabled") : null;
            _depuis = fpb != null ? AccessTools.Field(fpb, "bodyDisabledSince") : null;
            _cache = vis != null ? AccessTools.Method(vis, "IsHidden", new Type[] { typeof(GameObject) }) : null;
            if (m == null || _depuis == null || _depuis.FieldType != typeof(float) || _cache == null) return false;
            h.Patch(m, prefix: new HarmonyMethod(typeof(FirstPersonHiddenBodyFix), "Prefix"));
            return true;
        }

        private static bool Prefix()
        {
            try
            {
                PlayerControllerB pl = GameNetworkManager.Instance != null
                    ? GameNetworkManager.Instance.localPlayerController : null;
                // IsHidden is invoked as a static method with the player's game object. With no
                // local player, the body counts as visible and the original method runs.
                bool invisibleCorps = pl != null
                    && (bool)_cache.Invoke(null, new object[] { pl.gameObject });
                if (!invisibleCorps) return true;

                // The null target treats bodyDisabledSince as a static field. Setting it to zero
                // on every call while the body is hidden keeps elapsed time from building up.
                _depuis.SetValue(null, 0f);
                if (!_dit)
                {
                    _dit = true;
                    Plugin.Log.LogInfo("First-Person View : corps du joueur caché volontairement "
                        + "(registre de visibilité de LegaFusionCore, ex. porté par un Démogorgon) "
                        + ": pas compté comme une panne ; il revient à la fin "
                        + "(avant : « Your body renderer was disabled by another mod » au bout de 5 s).");
                }
                // Returning false skips the original method. Any exception in this block instead
                // returns true and lets the original run.
                return false;
            }
            catch (Exception) { return true; }
        }
    }
}
