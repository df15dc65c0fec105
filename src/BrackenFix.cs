using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // The Bracken of Diversity Remastered reads its static list 'brackenLights'. When that list is
    // missing, 'CheckLights' cannot see any light. We point it at the game's
    // 'allPoweredLightsAnimators' after each level generation and before 'CheckLights' if it is null.
    internal static class BrackenFix
    {
        private static FieldInfo _brackenLights;
        private static bool _loggedRepair;

        internal static bool Apply(Harmony h)
        {
            var managerType = TypeIndex.Find("DiversityRemastered.DiversityManager");
            var brackenType = TypeIndex.Find("DiversityRemastered.Monsters.BrakenRevamp");
            if (managerType == null || brackenType == null)
            {
                return false;
            }
            _brackenLights = AccessTools.Field(managerType, "brackenLights");
            var checkLights = AccessTools.Method(brackenType, "CheckLights", Type.EmptyTypes);
            var finishGeneration = AccessTools.Method(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc");
            // The field must be static and able to hold a List<Animator>, because Resync stores
            // the game's list in it.
            if (_brackenLights == null || !_brackenLights.IsStatic || !_brackenLights.FieldType.IsAssignableFrom(typeof(List<Animator>)) || checkLights == null || finishGeneration == null)
            {
                return false;
            }
            h.Patch(finishGeneration, postfix: new HarmonyMethod(typeof(BrackenFix), nameof(ResyncAfterLevelGenerated)));
            h.Patch(checkLights, prefix: new HarmonyMethod(typeof(BrackenFix), nameof(EnsureLightsBeforeCheck)));
            return true;
        }

        // After each level generation.
        private static void ResyncAfterLevelGenerated()
        {
            Resync();
        }

        // Skips 'CheckLights' while the list is null and cannot be repaired.
        private static bool EnsureLightsBeforeCheck()
        {
            // When the field already holds a value, CheckLights runs untouched. When it is null
            // and Resync fails, the prefix returns false and CheckLights is skipped.
            return _brackenLights.GetValue(null) != null || Resync();
        }

        private static bool Resync()
        {
            var round = RoundManager.Instance;
            var origin = round != null ? round.allPoweredLightsAnimators : null;
            // Without a RoundManager or its list, the field is left as it was.
            if (origin == null)
            {
                return false;
            }
            var current = _brackenLights.GetValue(null);
            if (!ReferenceEquals(current, origin))
            {
                // The game's list object itself is stored, not a copy, so both mods read the same
                // list. A different non-null list is also replaced.
                _brackenLights.SetValue(null, origin);
                // The message appears only for a repair from null. The static flag is never reset,
                // so it logs at most once per session.
                if (current == null && !_loggedRepair)
                {
                    _loggedRepair = true;
                    Plugin.Log.LogInfo("Bracken (Diversity) : liste des lumières réparée (" + origin.Count + " lumières). Message affiché une seule fois.");
                }
            }
            return true;
        }
    }
}
