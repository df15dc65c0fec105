using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// Welcome_To_Ooblterra (WTOBase.SpoofLightValues) vérifie IsOnOoblterra() à chaque
    /// passage. La réponse est mémorisée par niveau courant et relue au plus toutes les 5 s ;
    /// hors d'Ooblterra, ou quand les lumières portent déjà les noms attendus, l'original
    /// est sauté.
    /// </summary>
    internal static class OoblterraLightCache
    {
        private static MethodInfo _isOn;
        /// <summary>
        /// The level the cached answer belongs to, compared by reference.
        /// </summary>
        private static object _key;
        private static bool _known;
        private static bool _on;
        private static float _at;

        internal static bool Apply(Harmony h)
        {
            Type wto = TypeIndex.Find("Welcome_To_Ooblterra.WTOBase");
            if (wto == null) return false;
            var spoof = AccessTools.Method(wto, "SpoofLightValues");
            _isOn = AccessTools.Method(wto, "IsOnOoblterra");
            if (spoof == null || _isOn == null) return false;
            h.Patch(spoof, prefix: new HarmonyMethod(typeof(OoblterraLightCache), "Prefix"));
            return true;
        }

        // true = exécuter l'original, false = le sauter.
        private static bool Prefix()
        {
            try
            {
                StartOfRound sor = StartOfRound.Instance;
                object key = sor != null ? sor.currentLevel : null;
                float now = Time.realtimeSinceStartup;
                // Asked again on the first call, on a level change, or once the answer is over 5 s
                // old. A change within one level therefore shows up within 5 s.
                if (!_known || key != _key || now - _at > 5f)
                {
                    _key = key;
                    _at = now;
                    _known = true;
                    // A static method, invoked with no target. A non-bool answer makes the cast
                    // throw, and the catch below handles it.
                    _on = (bool)_isOn.Invoke(null, null);
                }
                if (!_on) return false; // Pas sur Ooblterra : original sauté
                // Lumières déjà nommées « ActualSun » / « ActualIndirect » : original sauté.
                TimeOfDay tod = TimeOfDay.Instance;
                if (tod != null && tod.sunDirect != null && tod.sunIndirect != null
                    && tod.sunDirect.name == "ActualSun" && tod.sunIndirect.name == "ActualIndirect")
                    return false;
                return true;
            }
            catch { return true; } // Tout état inattendu : comportement d'origine
        }
    }
}
