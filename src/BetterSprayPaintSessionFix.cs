/*
 * Runs the target mod's static UpdateSessionData as soon as a NetworkObject carrying its session
 * component spawns. Apply resolves the session type, the parameterless static refresh and the
 * Spawn(bool) overload, and caches the first two in static fields for Postfix. If any of them is
 * missing, nothing is patched. Errors in the postfix are logged as warnings instead of propagating
 * out of Spawn.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    internal static class BetterSprayPaintSessionFix
    {
        private static Type _session;
        private static MethodInfo _update;
        private static bool _logged;

        internal static bool Apply(Harmony h)
        {
            _session = TypeIndex.Find("BetterSprayPaint.Ngo.SessionData");
            Type plugin = TypeIndex.Find("BetterSprayPaint.Plugin");
            _update = plugin != null ? AccessTools.Method(plugin, "UpdateSessionData", Type.EmptyTypes) : null;
            MethodInfo spawn = AccessTools.Method(typeof(NetworkObject), "Spawn", new Type[] { typeof(bool) });
            if (_session == null || _update == null || !_update.IsStatic || spawn == null) return false;
            h.Patch(spawn, postfix: new HarmonyMethod(typeof(BetterSprayPaintSessionFix), "Postfix"));
            return true;
        }

        private static void Postfix(NetworkObject __instance)
        {
            try
            {
                // GetComponent with the cached Type filters out every spawned object that is not a
                // session, so the refresh runs only for session objects.
                if (__instance == null || __instance.GetComponent(_session) == null) return;
                _update.Invoke(null, null);
                // Only the first refresh is reported, and the static MaxSize getter is read just
                // to fill that log line.
                if (_logged) return;
                _logged = true;
                MethodInfo max = AccessTools.PropertyGetter(_session, "MaxSize");
                object size = max != null ? max.Invoke(null, null) : null;
                Plugin.Log.LogInfo("BetterSprayPaint : réglages de la partie remplis dès l'apparition de la session (taille maximale : " + size + ") ; avant, ils valaient 0 jusqu'au premier Update du joueur et la taille de peinture tournait en boucle.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("BetterSprayPaint : réglages de la partie pas remplis à l'apparition : " + ex.Message);
            }
        }
    }
}
