/*
 * Patches SoundManager.PlayAmbientSound with a Harmony prefix that empties the private
 * audioClipProbabilities list in place whenever the current level ambience object differs from the
 * last one seen. Apply must run first: it resolves the method and the field by reflection, and it
 * installs the prefix only if both exist and the field is a List<int>. The last-seen ambience is
 * held in a static field, so every SoundManager instance shares it.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeldaRex
{
    // ================================================================
    //  Ambiance : SoundManager garde audioClipProbabilities d'une
    //  lecture à l'autre. Dès que currentLevelAmbience diffère de la
    //  dernière vue, la liste est vidée EN PLACE (Clear()) pour être
    //  refaite avec les sons de la nouvelle ambiance.
    // ================================================================
    internal static class AmbienceProbabilitiesFix
    {
        private static System.Reflection.FieldInfo _probas;
        /// <summary>
        /// Last ambience seen. The prefix compares it by reference, so a different library object
        /// with the same contents still counts as a change.
        /// </summary>
        private static LevelAmbienceLibrary _derniere;
        private static int _dits;

        internal static bool Apply(Harmony h)
        {
            var m = AccessTools.Method(typeof(SoundManager), "PlayAmbientSound");
            _probas = AccessTools.Field(typeof(SoundManager), "audioClipProbabilities");
            if (m == null || _probas == null || _probas.FieldType != typeof(List<int>)) return false;
            h.Patch(m, prefix: new HarmonyMethod(typeof(AmbienceProbabilitiesFix), "Prefix"));
            return true;
        }

        private static void Prefix(SoundManager __instance)
        {
            try
            {
                if (__instance == null || __instance.currentLevelAmbience == null
                    || (object)__instance.currentLevelAmbience == (object)_derniere) return;
                // The very first ambience seen has no previous one, so its list is cleared without
                // a log line.
                bool premiere = _derniere == null;
                _derniere = __instance.currentLevelAmbience;
                var l = _probas.GetValue(__instance) as List<int>;
                if (l == null || l.Count == 0) return;
                int vides = l.Count;
                // Clear keeps the List instance that the SoundManager holds, so the rest of
                // PlayAmbientSound sees that same object empty.
                l.Clear();
                if (!premiere && _dits++ < 5)
                {
                    Plugin.Log.LogInfo("Ambiance « " + _derniere.name
                        + " » : liste des sons « de folie » de la lune précédente (" + vides
                        + ") vidée, refaite avec ceux de cette lune (avant : index hors du tableau,"
                        + " IndexOutOfRangeException dans PlayAmbienceClipLocal).");
                }
            }
            catch (Exception ex)
            {
                if (_dits++ < 5) Plugin.Log.LogWarning("AmbienceProbabilitiesFix : " + ex.Message);
            }
        }
    }
}
