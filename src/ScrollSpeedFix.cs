using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // Lowers the scroll sensitivity of scroll views so that one notch of the mouse wheel moves a short distance.
    // Applied when the component enables (Harmony) and to the scroll views already loaded.
    internal static class ScrollSpeedFix
    {
        /// <summary>
        /// Read on every enable, so a change applies to scroll views enabled later.
        /// </summary>
        internal static float Speed = 0.3f;
        private static PropertyInfo _sens;

        internal static bool Apply(Harmony h)
        {
            var tScroll = TypeIndex.Find("UnityEngine.UI.ScrollRect");
            var onEnable = tScroll == null ? null : AccessTools.Method(tScroll, "OnEnable");
            _sens = tScroll == null ? null : AccessTools.Property(tScroll, "scrollSensitivity");
            if (onEnable == null || _sens == null) return false;
            h.Patch(onEnable, postfix: new HarmonyMethod(typeof(ScrollSpeedFix), nameof(Postfix)));
            // Scroll views already enabled never run OnEnable again, so they are set here.
            // FindObjectsOfTypeAll also returns inactive ones.
            foreach (var o in Resources.FindObjectsOfTypeAll(tScroll))
                Postfix(o);
            return true;
        }

        private static void Postfix(object __instance)
        {
            // Reapplied on every enable, so any other value set in between is overwritten.
            try { if (__instance != null) _sens.SetValue(__instance, Speed, null); }
            catch (System.Exception) { /* ignored */ }
        }
    }
}
