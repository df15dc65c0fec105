// Stand-in for the CodeRebirth mod (not the mod itself): the wooden crate, which draws its item from
// the shop list the mod fills; when that list is still empty, the draw fails with the mod's error.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace CodeRebirth.src.Content.Maps
{
    public partial class ItemCrate : NetworkBehaviour
    {
        public static List<Item> ShopItemList = new List<Item>();

        public Item GetRandomShopItem()
        {
            if (ShopItemList.Count == 0)
            {
                Debug.LogError("Acceptable items count is 0");
                return null;
            }
            return ShopItemList[Random.Range(0, ShopItemList.Count)];
        }
    }
}
