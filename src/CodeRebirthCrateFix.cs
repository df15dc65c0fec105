/*
 * Before each GetRandomShopItem draw, fills ItemCrate.ShopItemList in place when it is empty,
 * using the terminal's buyable items and skipping scrap, items without a spawn prefab and
 * duplicates. The prefix returns void, so the original draw still runs afterwards and reads the
 * same list object.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace PeldaRex
{
    // La caisse en bois de CodeRebirth tire un objet dans ItemCrate.ShopItemList. Quand cette
    // liste est vide au moment du tirage, on la remplit avec les objets vendus par le
    // terminal (sans scrap, sans doublons) ; sans effet dès que le mod la remplit lui-même.
    internal static class CodeRebirthCrateFix
    {
        private static FieldInfo _shopList;
        private static bool _logged;

        internal static bool Apply(Harmony h)
        {
            Type t = TypeIndex.Find("CodeRebirth.src.Content.Maps.ItemCrate");
            MethodInfo m = t == null ? null : AccessTools.Method(t, "GetRandomShopItem", Type.EmptyTypes);
            _shopList = t == null ? null : AccessTools.Field(t, "ShopItemList");
            // The prefix casts and fills the field directly, so it is patched only when the field
            // is a static List<Item>.
            if (m == null || _shopList == null || !_shopList.IsStatic
                || _shopList.FieldType != typeof(List<Item>))
                return false;
            h.Patch(m, prefix: new HarmonyMethod(typeof(CodeRebirthCrateFix), nameof(Prefix)));
            return true;
        }

        private static void Prefix()
        {
            try
            {
                List<Item> liste = _shopList.GetValue(null) as List<Item>;
                // A non-empty list is left untouched, so once it is filled, by this prefix or by
                // the mod, later calls return at once.
                if (liste == null || liste.Count > 0)
                    return; // déjà remplie

                Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                if (terminal == null || terminal.buyableItemsList == null)
                    return;
                foreach (Item it in terminal.buyableItemsList)
                {
                    if (it == null || it.isScrap || it.spawnPrefab == null)
                        continue;
                    // Contains skips an item that the terminal lists twice.
                    if (!liste.Contains(it))
                        liste.Add(it);
                }
                if (!_logged && liste.Count > 0)
                {
                    _logged = true;
                    Plugin.Log.LogInfo("CodeRebirth : liste des objets de la caisse en bois vide, remplie avec les "
                        + liste.Count + " objets vendus par le terminal.");
                }
            }
            catch (Exception e)
            {
                // _logged is shared with the success message, so only the first event of either
                // kind is logged.
                if (!_logged)
                {
                    _logged = true;
                    Plugin.Log.LogWarning("CodeRebirth : liste de la caisse en bois non remplie (" + e.Message + ").");
                }
            }
        }
    }
}
