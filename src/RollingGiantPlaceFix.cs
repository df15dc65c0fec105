/*
 * After RollingGiantAI.Init runs, compares the nearest inside and outside nodes to choose a side.
 * If that side differs from isOutside, it calls SetEnemyOutside with the computed side. Apply
 * finds the type by name and the Init(float) overload. Nearest scans every object with a given
 * tag. Each instance is logged at most once, with ten lines overall, errors included.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // Rolling Giant : après Init, on compare la distance aux points de passage de l'intérieur
    // et du dehors ; si le monstre est rangé du mauvais côté, il est remis du bon côté.
    internal static class RollingGiantPlaceFix
    {
        private static int _told;

        private static readonly HashSet<int> Said = new HashSet<int>();

        internal static bool Apply(Harmony h)
        {
            Type rg   = TypeIndex.Find("RollingGiant.RollingGiantAI");
            MethodInfo init = rg != null ? AccessTools.Method(rg, "Init", new[] { typeof(float) }) : null;
            if (init == null) return false;

            h.Patch(init, postfix: new HarmonyMethod(typeof(RollingGiantPlaceFix), "Postfix"));
            return true;
        }

        /// <summary>
        /// Returns the smallest squared distance, which keeps the same order as real distances, or
        /// float.MaxValue when no object has the tag.
        /// </summary>
        private static float Nearest(string tag, Vector3 pos)
        {
            float best = float.MaxValue;
            foreach (GameObject go in GameObject.FindGameObjectsWithTag(tag))
            {
                if (go == null) continue;
                best = Mathf.Min(best, (go.transform.position - pos).sqrMagnitude);
            }
            return best;
        }

        private static void Postfix(EnemyAI __instance)
        {
            try
            {
                if (__instance == null || StartOfRound.Instance == null) return;
                // Level ID 3 skips the check entirely.
                if (StartOfRound.Instance.currentLevelID == 3) return;
                Vector3 p = __instance.transform.position;
                float inside  = Nearest("AINode", p);
                float outside = Nearest("OutsideAINode", p);
                // If either node set is empty there is nothing to compare, so the flag is left
                // unchanged.
                if (inside == float.MaxValue || outside == float.MaxValue) return;

                // A tie counts as inside; e.g. squared distances of 25 outside and 16 inside give
                // inside.
                bool isOutside = outside < inside;
                if (isOutside == __instance.isOutside)
                {
                    return;
                }

                __instance.SetEnemyOutside(isOutside);
                // Keyed by instance ID, so a later Init on the same enemy still corrects the side
                // but logs nothing.
                if (Said.Add(__instance.GetInstanceID()))
                {
                    if (_told++ < 10)
                    {
                        Plugin.Log.LogInfo("Rolling Giant « " + __instance.gameObject.name + " » apparu "
                            + (isOutside ? "dehors" : "à l'intérieur") + " alors que sa fiche le dit "
                            + (isOutside ? "intérieur" : "dehors") + " : rangé " + (isOutside ? "dehors" : "à l'intérieur")
                            + " (" + (__instance.allAINodes != null ? __instance.allAINodes.Length : 0)
                            + " points de passage) (avant : il cherchait les points de l'autre côté, « eliminated all possible nodes » chaque seconde).");
                    }
                }
            }
            catch (Exception e)
            {
                if (_told++ < 10) Plugin.Log.LogWarning("RollingGiantPlaceFix : " + e.Message);
            }
        }
    }
}
