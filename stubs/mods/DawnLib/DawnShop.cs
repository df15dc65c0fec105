// Stand-in for the DawnLib mod (not the mod itself): an item's shop info and its registration in the
// terminal's shop, under a buy word made from its name. Fault included: a word already taken (the
// game's or another mod's revolver) is added a second time, and the terminal only ever finds the
// first one: the new item cannot be bought by its word.
using System.Collections.Generic;
using UnityEngine;

namespace Dawn
{
    public partial class DawnShopItemInfo
    {
        public int Cost { get; set; }
    }

    public partial class DawnItemInfo
    {
        public DawnShopItemInfo ShopInfo { get; set; }
    }

    public static partial class ItemExtensions
    {
        public static DawnItemInfo GetDawnInfo(this Item item) => item.DawnInfo as DawnItemInfo;
    }

    public static partial class ItemRegistrationHandler
    {
        public static void TryRegisterItemIntoShop(Item item)
        {
            Terminal terminal = Internal.TerminalRefs.Instance;
            DawnItemInfo info = item.GetDawnInfo();
            if (terminal == null || info == null || info.ShopInfo == null) return;
            var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
            keyword.word = item.itemName.ToLowerInvariant();
            keyword.name = item.itemName.Replace(" ", "");
            var keywords = new List<TerminalKeyword>(terminal.terminalNodes.allKeywords) { keyword };
            terminal.terminalNodes.allKeywords = keywords.ToArray();
            var items = new List<Item>(terminal.buyableItemsList) { item };
            terminal.buyableItemsList = items.ToArray();
        }
    }
}

namespace Dawn.Internal
{
    public static partial class TerminalRefs
    {
        public static Terminal Instance => Object.FindObjectOfType<Terminal>();
    }
}
