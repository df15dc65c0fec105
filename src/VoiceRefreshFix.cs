/*
 * Makes the voice refresh in StartOfRound skip voice scripts that are inactive or disabled, and
 * gives a re-enabled voice script its game object's AudioSource when it has none. Apply finds the
 * generic FindObjectsOfType(bool) overload and closes it over PlayerVoiceIngameSettings. It then
 * patches RefreshPlayerVoicePlaybackObjects with a transpiler that redirects that call to
 * ActiveVoiceObjects, and adds a postfix on OnEnable. Apply reports success only if the transpiler
 * actually replaced a call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// Voix : quand un joueur revient et que son objet de voix est réutilisé, sa voix pouvait rester
    /// absente pour les autres.
    /// <para>
    /// <c>StartOfRound.RefreshPlayerVoicePlaybackObjects()</c> repère les voix avec
    /// <c>FindObjectsOfType&lt;PlayerVoiceIngameSettings&gt;(bool)</c>. Le transpileur remplace cet appel
    /// par une recherche qui ne garde que les scripts actifs et allumés. De plus, un objet de voix
    /// rallumé sans source sonore reprend celle de son game object.
    /// </para>
    /// </summary>
    internal static class VoiceRefreshFix
    {
        /// <summary>
        /// Closed generic FindObjectsOfType&lt;PlayerVoiceIngameSettings&gt;(bool) built in Apply;
        /// IsFind compares call operands against it by reference first.
        /// </summary>
        private static MethodInfo _find;
        /// <summary>
        /// Reset before patching and set by the transpiler. Harmony runs the transpiler inside
        /// h.Patch, so the value is final when Apply returns it.
        /// </summary>
        private static bool _replaced;
        private static int _restored;
        /// <summary>
        /// Reused across calls. Its length always equals the last filtered count.
        /// </summary>
        private static PlayerVoiceIngameSettings[] _buffer = new PlayerVoiceIngameSettings[0];

        internal static bool Apply(Harmony h)
        {
            var target = AccessTools.Method(typeof(StartOfRound), "RefreshPlayerVoicePlaybackObjects");
            foreach (var mi in typeof(UnityEngine.Object).GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (mi.Name != "FindObjectsOfType" || !mi.IsGenericMethodDefinition) continue;
                var ps = mi.GetParameters();
                // Keeps only the overload with exactly one bool parameter, so the other
                // FindObjectsOfType overloads are skipped.
                if (ps.Length != 1 || ps[0].ParameterType != typeof(bool)) continue;
                _find = mi.MakeGenericMethod(typeof(PlayerVoiceIngameSettings));
                break;
            }
            if (target == null || _find == null) return false;
            _replaced = false;
            h.Patch(target, transpiler: new HarmonyMethod(typeof(VoiceRefreshFix), nameof(Transpiler)));
            var on = AccessTools.Method(typeof(PlayerVoiceIngameSettings), "OnEnable");
            // The OnEnable postfix is optional; its absence does not change Apply's result.
            if (on != null) h.Patch(on, postfix: new HarmonyMethod(typeof(VoiceRefreshFix), nameof(OnEnablePostfix)));
            return _replaced;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var active = AccessTools.Method(typeof(VoiceRefreshFix), nameof(ActiveVoiceObjects));
            foreach (var ci in instructions)
            {
                if ((ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt) && ci.operand is MethodInfo mi && IsFind(mi))
                {
                    // ActiveVoiceObjects is static and has the same bool-to-array shape, so a
                    // plain call can replace call or callvirt with no stack change.
                    ci.opcode = OpCodes.Call;
                    ci.operand = active;
                    _replaced = true;
                }
                yield return ci;
            }
        }

        private static void OnEnablePostfix(PlayerVoiceIngameSettings __instance)
        {
            try
            {
                // Only a script with no voiceAudio is filled in; an existing source is left
                // untouched.
                if (__instance == null || __instance.voiceAudio != null) return;
                __instance.voiceAudio = __instance.GetComponent<AudioSource>();
                // The counter grows only when a source was found, so just the first three
                // restorations are logged.
                if (__instance.voiceAudio != null && ++_restored <= 3)
                    Plugin.Log.LogInfo("Voix : objet de voix réutilisé (joueur revenu) : sa source sonore est remise dès le rallumage (« " + __instance.name + " »).");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Voix : remise de la source impossible (" + e.Message + ")."); }
        }

        private static bool IsFind(MethodInfo mi)
        {
            if (mi == _find) return true;
            // Fallback for a MethodInfo instance that is not reference-equal to _find but names
            // the same closed method.
            if (mi.Name != "FindObjectsOfType" || !mi.IsGenericMethod || mi.DeclaringType != typeof(UnityEngine.Object)) return false;
            var g = mi.GetGenericArguments();
            var ps = mi.GetParameters();
            return g.Length == 1 && g[0] == typeof(PlayerVoiceIngameSettings) && ps.Length == 1 && ps[0].ParameterType == typeof(bool);
        }

        private static PlayerVoiceIngameSettings[] ActiveVoiceObjects(bool includeInactive)
        {
            var all = UnityEngine.Object.FindObjectsOfType<PlayerVoiceIngameSettings>(includeInactive);
            try
            {
                int n = 0;
                for (int i = 0; i < all.Length; i++) if (all[i] != null && all[i].isActiveAndEnabled) n++;
                // When every script passes, the original array is returned with no copy.
                if (n == all.Length) return all;
                // The buffer is reallocated only when the count changes, so callers get the same
                // array back and the next filtered call overwrites it. Example: 4 found, 1
                // disabled gives n = 3 and a 3-slot buffer.
                if (_buffer.Length != n) _buffer = new PlayerVoiceIngameSettings[n];
                int k = 0;
                for (int i = 0; i < all.Length; i++) if (all[i] != null && all[i].isActiveAndEnabled) _buffer[k++] = all[i];
                return _buffer;
            }
            catch (Exception) { return all; }
        }
    }
}
