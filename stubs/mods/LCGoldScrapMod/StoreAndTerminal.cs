// Stand-in for the LCGoldScrapMod mod (not the mod itself): its shop patch. The gold items are
// appended to the terminal's items, but its sale percentages (items, then vehicles) keep their
// length: the vehicles' sales are now read one slot per added item too early, the last ones past
// the end of the array.
using System.Collections.Generic;
using LCGoldScrapMod;
using UnityEngine;

public static class StoreAndTerminal
{
    // Gold items the shop already sells are not added again.
    public static void AddGoldItemsToShop()
    {
        Terminal terminal = Object.FindAnyObjectByType<Terminal>();
        if (terminal == null) return;
        var items = new List<Item>(terminal.buyableItemsList);
        foreach (Item gold in LCGoldScrapModPlugin.ShopItems)
            if (!items.Contains(gold)) items.Add(gold);
        terminal.buyableItemsList = items.ToArray();
    }
}
