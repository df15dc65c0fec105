/*
 * Replaces the game's death-penalty calculation with a Harmony prefix that lowers the crew's
 * credits more gently when more than ReferencePlayers are connected. Apply finds the two-int
 * overload of ApplyPenalty and installs ApplyScaledPenalty before it. The prefix reads credits
 * from the scene's Terminal, deducts per death, writes two stats texts through SetText and then
 * returns false so the original method does not run.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // Replaces 'HUDManager.ApplyPenalty': the rate of 20 % per death (a fifth of that per recovered
    // body) is multiplied by ReferencePlayers / players when the crew is larger than ReferencePlayers.
    // The credit floor and the end-of-round texts are set as in the game.
    internal static class DeathPenalty
    {
        // Up to this crew size, the game's own rate applies.
        internal static int ReferencePlayers = 4;

        internal static bool Apply(Harmony h)
        {
            // If this overload is not found, nothing is patched and Apply returns false.
            var applyPenalty = AccessTools.Method(typeof(HUDManager), "ApplyPenalty", new[] { typeof(int), typeof(int) });
            if (applyPenalty == null)
            {
                return false;
            }
            h.Patch(applyPenalty, prefix: new HarmonyMethod(typeof(DeathPenalty), nameof(ApplyScaledPenalty)));
            return true;
        }

        // Without a terminal the original method runs.
        private static bool ApplyScaledPenalty(HUDManager __instance, int __0, int __1)
        {
            int numberOfCasualties = __0;
            int numberBodiesRecovered = __1;
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal == null)
            {
                return true;
            }
            // The + 1 adds the local player to the connected count. Example: 8 players with
            // ReferencePlayers 4 gives dilution 0.5, so each unrecovered death costs 10 %.
            int players = StartOfRound.Instance != null ? StartOfRound.Instance.connectedPlayersAmount + 1 : ReferencePlayers;
            float dilution = players > ReferencePlayers ? (float)ReferencePlayers / players : 1f;
            float dueDeath = 0.2f * dilution;
            // Each deduction is a share of the starting credits, so deaths subtract equal amounts
            // and do not compound. Example: 1000 credits at 10 % costs 100 per unrecovered death
            // and (int)(1000 × 0.04) = 40 per recovered body.
            int initialGroupCredits = terminal.groupCredits;
            // A negative recovered count is treated as zero; if it exceeds the casualties, the
            // first loop does not run.
            numberBodiesRecovered = Mathf.Max(numberBodiesRecovered, 0);
            // Credits never fall below the lower of 60 and the starting amount, so a crew with
            // fewer than 60 credits loses nothing.
            int creditFloor = Mathf.Min(terminal.groupCredits, 60);
            for (int i = 0; i < numberOfCasualties - numberBodiesRecovered; i++)
            {
                terminal.groupCredits = Mathf.Clamp(terminal.groupCredits - (int)(initialGroupCredits * dueDeath), creditFloor, 10000000);
            }
            for (int i = 0; i < numberBodiesRecovered; i++)
            {
                terminal.groupCredits = Mathf.Clamp(terminal.groupCredits - (int)(initialGroupCredits * (dueDeath / 2.5f)), creditFloor, 10000000);
            }
            // Only unrecovered deaths count toward the shown percentage, which is rounded to one
            // decimal.
            float penalty = dueDeath * 100f * (numberOfCasualties - numberBodiesRecovered);
            SetText(__instance.statsUIElements, "penaltyAddition", string.Format("{0} casualties: -{1}%\n({2} bodies recovered)", numberOfCasualties, Mathf.Round(penalty * 10f) / 10f, numberBodiesRecovered));
            // DUE is the amount actually removed, after the floor.
            SetText(__instance.statsUIElements, "penaltyTotal", string.Format("DUE: ${0}", initialGroupCredits - terminal.groupCredits));
            Plugin.Log.LogInfo("Pénalité de mort : " + numberOfCasualties + " mort(s), dont " + numberBodiesRecovered + " corps ramené(s), " + players + " joueur(s), taux " + Mathf.Round(dueDeath * 1000f) / 10f + " % par mort" + (dilution < 1f ? " au lieu de 20 %" : " (jeu de base)") + " ; crédits " + initialGroupCredits + " → " + terminal.groupCredits + " (retenu " + (initialGroupCredits - terminal.groupCredits) + " $" + (numberOfCasualties > 0 && terminal.groupCredits == creditFloor ? " ; plancher du jeu : jamais sous " + creditFloor + " crédits" : "") + ").");
            return false;
        }

        // Sets the 'text' property of a field of 'statsUIElements', found by reflection.
        private static void SetText(object uiElements, string fieldName, string value)
        {
            // Returns without error if the UI object, field, component or text property is
            // missing.
            if (uiElements == null)
            {
                return;
            }
            var field = AccessTools.Field(uiElements.GetType(), fieldName);
            var component = field != null ? field.GetValue(uiElements) : null;
            if (component == null)
            {
                return;
            }
            var property = AccessTools.Property(component.GetType(), "text");
            if (property != null)
            {
                property.SetValue(component, value, null);
            }
        }
    }
}
