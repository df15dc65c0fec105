// Stand-in for the LCGoldScrapMod mod (not the mod itself): its plugin, which makes the gold items
// the shop sells and adds them to the terminal's shop once the terminal has started.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace LCGoldScrapMod
{
    [BepInPlugin("LCGoldScrapMod", "LCGoldScrapMod", "1.0.0")]
    public class LCGoldScrapModPlugin : BaseUnityPlugin
    {
        public static readonly List<Item> ShopItems = new List<Item>();

        private void Awake()
        {
            foreach ((string name, int price) in new[] { ("Gold shovel", 300), ("Gold flashlight", 180) })
            {
                var item = ScriptableObject.CreateInstance<Item>();
                item.name = name;
                item.itemName = name;
                item.creditsWorth = price;
                ShopItems.Add(item);
            }
            new Harmony("LCGoldScrapMod").Patch(AccessTools.Method(typeof(Terminal), "Start"),
                postfix: new HarmonyMethod(typeof(StoreAndTerminal), nameof(StoreAndTerminal.AddGoldItemsToShop)));
        }
    }
}
