// Stand-in for the LCBetterSaves mod (not the mod itself): a postfix of MenuManager.Start fills
// the host menu's files panel with its own save list. It runs on every MenuManager, the pre-menu
// screen's too, where the panel does not exist (NullReferenceException).
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace LCBetterSaves
{
    [BepInPlugin("LCBetterSaves", "LCBetterSaves", "1.7.3")]
    public partial class Plugin : BaseUnityPlugin
    {
        // The panel it filled last.
        public static GameObject filesPanel;

        private void Awake()
        {
            new Harmony("LCBetterSaves").Patch(AccessTools.Method(typeof(MenuManager), "Start"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(Postfix)));
        }

        public static void Postfix(MenuManager __instance)
        {
            filesPanel = GameObject.Find("Canvas/MenuContainer/LobbyHostSettings/FilesPanel");
            new GameObject("BetterSavesList").transform.SetParent(filesPanel.transform);
        }
    }
}
