/*
 * Counts how deeply the patched server RPC re-enters itself on the current thread, and logs one
 * warning with the first argument and the caller once nesting passes five. Apply installs a prefix
 * that raises the counter and a finalizer that lowers it. Because a finalizer runs even when the
 * call throws, every increment is matched by a decrement.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace PeldaRex
{
    internal static class BetterSprayPaintDepthDiag
    {
        /// <summary>
        /// Per-thread nesting count: one for each call to the RPC still running on this thread.
        /// </summary>
        [ThreadStatic] private static int _depth;
        private static int _max;
        private static bool _logged;

        internal static bool Apply(Harmony h)
        {
            Type ext = TypeIndex.Find("BetterSprayPaint.Ngo.PlayerNetExt");
            MethodInfo m = ext != null ? AccessTools.Method(ext, "SetPaintSizeServerRpc") : null;
            if (m == null) return false;
            h.Patch(m,
                prefix: new HarmonyMethod(typeof(BetterSprayPaintDepthDiag), "Prefix"),
                finalizer: new HarmonyMethod(typeof(BetterSprayPaintDepthDiag), "Finalizer"));
            return true;
        }

        private static void Prefix(object[] __args)
        {
            _depth++;
            if (_depth > _max) _max = _depth;
            // The check is strict, so the sixth nested call is the first to log, and _logged
            // limits the warning to one for the process.
            if (_depth > 5 && !_logged)
            {
                _logged = true;
                object value = __args != null && __args.Length != 0 ? __args[0] : "?";
                Plugin.Log.LogWarning("Diagnostic : BetterSprayPaint.SetPaintSizeServerRpc s'appelle lui-même (profondeur " + _depth + ", valeur " + (value != null ? value.ToString() : null) + "). Appelant : " + Pile.Caller(1, 6) + ".");
            }
        }

        private static Exception Finalizer(Exception __exception)
        {
            _depth--;
            // Returning the exception unchanged makes Harmony rethrow it, so the finalizer only
            // rebalances the counter and never swallows errors.
            return __exception;
        }
    }
}
