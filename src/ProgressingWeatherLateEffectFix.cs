/*
 * Catches the case where a received progressing-weather effect no longer matches the level's local
 * weather. Apply looks up the WeatherTweaks and WeatherRegistry types and members by name and
 * patches EnableProgressingEffect only if all of them are found. The prefix lets the mod's code
 * run when an item in the shared list matches the current weather. Otherwise it looks for an item
 * matching the effect's own weather type and passes that item's Weather to SetWeatherEffects, or
 * applies nothing. In both of these cases the mod's method is skipped.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;

namespace PeldaRex
{
    // « WeatherTweaksEffect.EnableProgressingEffect » cherche dans la liste partagée
    // (« Variables.ProgressingWeathers ») l'item de la météo locale du niveau ; quand la météo a
    // déjà changé, l'item n'existe plus et le mod lève « Sequence contains no matching element ».
    // Dans ce cas seulement, on applique à la place la météo progressive qui correspond à l'effet
    // reçu, s'il y en a une ; sinon rien n'est appliqué.
    internal static class ProgressingWeatherLateEffectFix
    {
        private static FieldInfo _liste;
        private static PropertyInfo _meteoDuProgressif;
        private static PropertyInfo _typeVanilla;
        private static PropertyInfo _typeEffet;
        private static MethodInfo _poserEffets;
        private static Type _typeMeteo;
        private static bool _dit;

        internal static bool Apply(Harmony h)
        {
            var effet = TypeIndex.Find("WeatherTweaks.Definitions.WeatherTweaksEffect");
            var variables = TypeIndex.Find("WeatherTweaks.Variables");
            var progressif = TypeIndex.Find("WeatherTweaks.Definitions.ProgressingWeatherType");
            var porteur = TypeIndex.Find("WeatherRegistry.WeatherEffectController");
            _typeMeteo = TypeIndex.Find("WeatherRegistry.Weather");
            var effetMeteo = TypeIndex.Find("WeatherRegistry.ImprovedWeatherEffect");
            if (effet == null || variables == null || progressif == null || porteur == null
                || _typeMeteo == null || effetMeteo == null) return false;
            var recu = AccessTools.Method(effet, "EnableProgressingEffect");
            _liste = AccessTools.Field(variables, "ProgressingWeathers");
            _meteoDuProgressif = AccessTools.Property(progressif, "Weather");
            _typeVanilla = AccessTools.Property(_typeMeteo, "VanillaWeatherType");
            _typeEffet = AccessTools.Property(effetMeteo, "LevelWeatherType");
            // The method is looked up by its parameter type, an array of Weather, because Prefix
            // later calls it with a one-element array.
            _poserEffets = AccessTools.Method(porteur, "SetWeatherEffects", new[] { _typeMeteo.MakeArrayType() });
            if (recu == null || _liste == null || _meteoDuProgressif == null || _typeVanilla == null
                || _typeEffet == null || _poserEffets == null) return false;
            h.Patch(recu, prefix: new HarmonyMethod(typeof(ProgressingWeatherLateEffectFix), nameof(Prefix)));
            return true;
        }

        /// <summary>
        /// Returns the first item whose VanillaWeatherType, converted to an int, equals type, or
        /// null. For a list with items of types 3 and 5, a search for 5 returns the second item and
        /// a search for 2 returns null.
        /// </summary>
        private static object Chercher(IEnumerable liste, int type)
        {
            foreach (var item in liste)
                if (item != null && Convert.ToInt32(_typeVanilla.GetValue(item, null)) == type)
                    return item;
            return null;
        }

        private static bool Prefix(object __instance)
        {
            try
            {
                var liste = _liste.GetValue(null) as IEnumerable;
                var round = StartOfRound.Instance;
                // With no list, no round or no current level there is nothing to compare, so the
                // mod's method runs and keeps its own behaviour.
                if (liste == null || round == null || round.currentLevel == null) return true;
                // La météo locale du niveau a son item : le code du mod tourne tel quel.
                if (Chercher(liste, (int)round.currentLevel.currentWeather) != null) return true;
                // The effect's own LevelWeatherType is the fallback. For example, if the level is
                // now at 2 and the effect carries 5, the item of type 5 is used if the list
                // contains one.
                int recue = Convert.ToInt32(_typeEffet.GetValue(__instance, null));
                var item2 = Chercher(liste, recue);
                if (!_dit)
                {
                    _dit = true;
                    Plugin.Log.LogInfo("Météo progressive : l'effet reçu (" + recue + ") arrive après le changement "
                        + "local de la météo du niveau (" + round.currentLevel.currentWeather + ") ; "
                        + (item2 != null ? "on applique l'effet reçu" : "aucune météo progressive ne correspond, rien n'est appliqué")
                        + " (avant : « Sequence contains no matching element », B-360).");
                }
                // SetWeatherEffects is invoked as a static method, so the first argument to Invoke
                // is null.
                if (item2 != null)
                {
                    var un = Array.CreateInstance(_typeMeteo, 1);
                    un.SetValue(_meteoDuProgressif.GetValue(item2, null), 0);
                    _poserEffets.Invoke(null, new object[] { un });
                }
                // Returning false skips the mod's method both when a matching item was applied and
                // when none was found.
                return false;
            }
            catch (Exception e)
            {
                // After a failure the mod's method still runs, so its own exception can still
                // happen.
                Plugin.Log.LogWarning("ProgressingWeatherLateEffectFix : " + e.Message);
                return true;
            }
        }
    }
}
