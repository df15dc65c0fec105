using System;
using HarmonyLib;

namespace PeldaRex
{
    /// First-Person View + LethalCCTV : « Your body renderer was disabled by another mod (Body visibility) » dès qu'on
    /// regarde une caméra de surveillance. Le corps en vue à la première personne est caché par LethalCCTV, voulu :
    /// pas d'alerte pendant le poste de caméras.
    internal static class FirstPersonCctvFix
    {
        /// <summary>
        /// Static property read with a null target.
        /// </summary>
        private static System.Reflection.PropertyInfo _focused;
        private static System.Reflection.FieldInfo _since;
        private static bool _said;

        internal static bool Apply(Harmony h)
        {
            var body = TypeIndex.Find("FirstPersonView.FirstPersonBody");
            var mon = TypeIndex.Find("Y4NGZCompany.ShipSystems.Surveillance.MonitorFocus");
            var warn = body != null
                ? AccessTools.Method(body, "WarnIfBodyRendererDisabled")
                : null;
            _focused = mon != null ? AccessTools.Property(mon, "IsFocused") : null;
            _since = body != null ? AccessTools.Field(body, "bodyDisabledSince") : null;
            // All three members are needed; if one is missing nothing is patched.
            if (warn == null || _focused == null || _since == null)
                return false;
            h.Patch(warn, prefix: new HarmonyMethod(typeof(FirstPersonCctvFix), nameof(Prefix)));
            return true;
        }

        // Renvoyer false = avertissement sauté.
        private static bool Prefix()
        {
            try
            {
                // If the value is not a bool the cast throws and the catch keeps the warning.
                if (!(bool)_focused.GetValue(null, null))
                    return true;
                // Static field, zeroed on every call while the monitor is focused; a field that is
                // not a float throws here and falls back to the original call.
                _since.SetValue(null, 0f);
                if (!_said)
                {
                    _said = true;
                    Plugin.Log.LogInfo("First-Person View : corps caché par LethalCCTV au poste de caméras (voulu) : " +
                                       "pas d'alerte (avant : « Your body renderer was disabled by another mod »).");
                }
                return false;
            }
            catch (Exception)
            {
                return true; // en cas d'ennui : comportement d'origine
            }
        }
    }
}
