using System;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // ================================================================
    //  Magasin (LCGoldScrapMod) : AddGoldItemsToShop allonge
    //  buyableItemsList sans allonger itemSalesPercentages. Après
    //  l'ajout, les remises sont refaites dans l'ordre du jeu :
    //  objets d'origine, objets ajoutés à 100 (sans remise), puis
    //  véhicules.
    // ================================================================
    internal static class GoldShopSalesFix
    {
        /// <summary>
        /// -1 means no snapshot has been taken, and Apres then returns without changes.
        /// </summary>
        private static int _n0 = -1;
        private static int[] _s0;

        internal static bool Apply(Harmony h)
        {
            var magasin = TypeIndex.Find("StoreAndTerminal");
            var m = magasin == null ? null :
                AccessTools.Method(magasin, "AddGoldItemsToShop");
            if (m == null) return false;
            h.Patch(m, prefix: new HarmonyMethod(typeof(GoldShopSalesFix), "Avant"),
                       postfix: new HarmonyMethod(typeof(GoldShopSalesFix), "Apres"));
            return true;
        }

        // Sans instance, le terminal est cherché dans la scène.
        private static Terminal Term(Terminal __instance)
        {
            return __instance != null ? __instance : UnityEngine.Object.FindAnyObjectByType<Terminal>();
        }

        private static void Avant(Terminal __instance)
        {
            var t = Term(__instance);
            // This snapshot of the item count is compared after the call to find how many items
            // were added.
            _n0 = t != null && t.buyableItemsList != null ? t.buyableItemsList.Length : -1;
            // itemSalesPercentages est dimensionné objets + véhicules : on en garde
            // une copie pour remettre les remises des véhicules à leur place.
            _s0 = t != null && t.itemSalesPercentages != null
                ? (int[])t.itemSalesPercentages.Clone() : null;
        }

        private static void Apres(Terminal __instance)
        {
            try
            {
                var t = Term(__instance);
                if (t == null || _s0 == null || _n0 < 0 || t.buyableItemsList == null) return;
                int nv = t.buyableVehicles != null ? t.buyableVehicles.Length : 0;
                int n1 = t.buyableItemsList.Length;
                int ajoutes = n1 - _n0;
                // Nothing is changed if no items were added, or if the old array was not exactly
                // items + vehicles long.
                if (ajoutes <= 0 || _s0.Length != _n0 + nv) return;
                var s1 = new int[n1 + nv];
                for (int i = 0; i < _n0; i++) s1[i] = _s0[i];
                // Example: 20 original items, 3 gold items and 2 vehicles give 25 entries. Indices
                // 20–22 are set to 100, and the vehicle discounts move to 23 and 24.
                for (int i = _n0; i < n1; i++) s1[i] = 100; // les ajoutés ne sont pas soldés
                for (int i = 0; i < nv; i++) s1[n1 + i] = _s0[_n0 + i];
                // A new array is assigned rather than the old one resized.
                t.itemSalesPercentages = s1;
                Plugin.Log.LogInfo("Magasin (LCGoldScrapMod) : " + ajoutes
                    + " objet(s) d'or ajouté(s) ; remises remises dans l'ordre du jeu (objets puis "
                    + nv + " véhicule(s)), " + s1.Length + " remises (B-333).");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Magasin (LCGoldScrapMod) : remises pas remises en ordre (" + e.Message + ")."); }
            finally { _s0 = null; _n0 = -1; }
        }
    }
}
