/*
 * After WaterGunLib's ItemSpawner.SetItemPriceRpc runs, registers the priced item with Buttery
 * Fixes' ScrapTracker through reflection. Apply finds the Track(GrabbableObject, bool) overload
 * and the RPC, and patches only when both are found. Postfix resolves the network reference and
 * calls Track only when the item's scrapValue equals the price that was passed in.
 */
using System;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    // WaterGunLib® : SetItemPriceRpc fixe le prix d'un butin sans l'annoncer au compteur de
    // butin de Buttery Fixes®. Après l'appel, si le butin a bien ce prix, on appelle
    // ScrapTracker.Track(butin, true).
    internal static class WaterGunScrapTrackFix
    {
        private static System.Reflection.MethodInfo _track;
        /// <summary>
        /// Post-incremented, so only the first three tracked items are logged.
        /// </summary>
        private static int _count;

        internal static bool Apply(Harmony h)
        {
            Type spawner = TypeIndex.Find("WaterGunLib.ItemSpawner");
            Type tracker = TypeIndex.Find("ButteryFixes.Utility.ScrapTracker");
            if (spawner == null || tracker == null)
            {
                return false;
            }
            _track = AccessTools.Method(tracker, "Track", new Type[] { typeof(GrabbableObject), typeof(bool) });
            System.Reflection.MethodInfo target = AccessTools.Method(spawner, "SetItemPriceRpc");
            if (_track == null || target == null)
            {
                return false;
            }
            h.Patch(target, postfix: new HarmonyMethod(typeof(WaterGunScrapTrackFix), nameof(Postfix)));
            return true;
        }

        private static void Postfix(NetworkBehaviourReference item, int price)
        {
            try
            {
                // Skips references that don't resolve to a GrabbableObject; for example, price 80
                // with scrapValue still 0 is skipped.
                if (!item.TryGet(out GrabbableObject go) || go == null || go.scrapValue != price)
                {
                    return; // prix non appliqué à ce butin
                }
                _track.Invoke(null, new object[] { go, true });
                if (_count++ < 3)
                {
                    Plugin.Log.LogInfo("WaterGunLib : butin « " + go.name + " » (" + price + " $) ajouté au compteur de Buttery Fixes.");
                }
            }
            catch (Exception e)
            {
                // Reflection failures inside Track arrive here and are only logged.
                Plugin.Log.LogWarning("WaterGunLib (compteur de butin) : " + e.GetType().Name + " : " + e.Message);
            }
        }
    }
}
