/*
 * Reseeds Unity's random generator for one loading-tip pick, then puts the old state back. Apply
 * looks up the Emblem LoadingText type by full name, or else scans the Emblem plugin's assembly
 * for a type with that short name. It then patches a method on that type that returns a string. It
 * returns false when either lookup fails.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace PeldaRex
{
    internal static class RandomLoadingTip
    {
        /// <summary>
        /// Seeded from a fresh Guid hash, so each launch starts a different sequence; each pick
        /// advances it.
        /// </summary>
        private static readonly Random Seeds = new Random(Guid.NewGuid().GetHashCode());

        internal static bool Apply(Harmony h)
        {
            Type loadingText = TypeIndex.Find("Emblem.LoadingText");
            if (loadingText == null)
            {
                PluginInfo info;
                // The first type named LoadingText in the plugin instance's assembly is used.
                if (Chainloader.PluginInfos.TryGetValue("Darkbrewery.Emblem", out info) && info.Instance != null)
                    foreach (Type t in AccessTools.GetTypesFromAssembly(info.Instance.GetType().Assembly))
                        if (t.Name == "LoadingText")
                        {
                            loadingText = t;
                            break;
                        }
            }
            if (loadingText == null)
                return false;
            MethodInfo pick = AccessTools.Method(loadingText, "GetRandomLoadingText");
            if (pick == null)
            {
                // If the method name does not match exactly, the first declared method that
                // returns a string and has "Random" in its name, in any case, is used.
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(loadingText))
                    if (m.ReturnType == typeof(string) && m.Name.IndexOf("Random", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        pick = m;
                        break;
                    }
            }
            // This repeats the return-type check because a method found by its exact name may not
            // return a string.
            if (pick == null || pick.ReturnType != typeof(string))
                return false;
            // Harmony passes the prefix's out __state to the postfix of the same call.
            h.Patch(pick,
                prefix: new HarmonyMethod(typeof(RandomLoadingTip), "SeedBeforePick"),
                postfix: new HarmonyMethod(typeof(RandomLoadingTip), "RestoreAfterPick"));
            Plugin.Log.LogInfo("Astuces de chargement : tirage patché sur " + loadingText.FullName + "." + pick.Name + ".");
            return true;
        }

        // The loading tip is drawn from UnityEngine.Random, whose sequence is seeded
        // identically from one launch to the next, so the same tip comes back every time.
        // The engine's random state is reseeded only for the pick and restored right
        // after, so the game's other draws are unaffected.
        private static void SeedBeforePick(out UnityEngine.Random.State __state)
        {
            __state = UnityEngine.Random.state;
            UnityEngine.Random.InitState(Seeds.Next());
        }

        private static void RestoreAfterPick(UnityEngine.Random.State __state)
        {
            UnityEngine.Random.state = __state;
        }
    }
}
