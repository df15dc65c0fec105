// Stand-in for the DawnLib mod (not the mod itself): its save of the ship's items (host). Each item
// is written by its Item's DawnLib key (Dawn.Interfaces.IDawnObject.DawnInfo) and spawned back from
// the Item of that key on load. Fault included: an item whose Item has no DawnItemInfo (a mod's copy
// of a game Item, an item DawnLib never registered, the Cruiser's manual) stops the save with an
// exception, and the items not written yet are lost.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Dawn.Internal
{
    public static partial class ItemSaveDataHandler
    {
        private const string SaveKey = "DawnLib_ShipItems";

        public static void SaveAllItems()
        {
            string save = GameNetworkManager.Instance.currentSaveFileName;
            var records = new List<string>();
            foreach (GrabbableObject g in Object.FindObjectsOfType<GrabbableObject>())
            {
                // Scene objects belong to the level, not to the crew; items outside the ship stay
                // on the moon.
                if (g.itemProperties == null || g.NetworkObject == null || g.NetworkObject.IsSceneObject == true) continue;
                if (!g.isInShipRoom && !g.isInElevator) continue;
                if (!(g.itemProperties.DawnInfo is DawnItemInfo info))
                    throw new InvalidOperationException(g.itemProperties.itemName + " doesn't have a DawnItemInfo, cannot save.");
                Vector3 p = g.transform.position;
                records.Add(string.Join("|", info.Key.ToString(), Num(p.x), Num(p.y), Num(p.z), g.scrapValue.ToString(CultureInfo.InvariantCulture)));
            }
            ES3.Save(SaveKey, records.ToArray(), save);
        }

        public static void LoadSavedItems()
        {
            StartOfRound round = StartOfRound.Instance;
            string save = GameNetworkManager.Instance.currentSaveFileName;
            if (round == null || !ES3.KeyExists(SaveKey, save)) return;
            foreach (string line in ES3.Load<string[]>(SaveKey, save))
            {
                string[] v = line.Split('|');
                Item item = round.allItemsList.itemsList.Find(i => i != null && i.DawnInfo is DawnItemInfo info && info.Key.ToString() == v[0]);
                if (item == null || item.spawnPrefab == null) continue;
                var position = new Vector3(Parse(v[1]), Parse(v[2]), Parse(v[3]));
                GrabbableObject g = Object.Instantiate(item.spawnPrefab, position, Quaternion.identity, round.elevatorTransform).GetComponent<GrabbableObject>();
                g.isInShipRoom = true;
                g.isInElevator = true;
                g.scrapPersistedThroughRounds = true;
                g.scrapValue = int.Parse(v[4], CultureInfo.InvariantCulture);
                g.NetworkObject.Spawn(false);
            }
        }

        private static string Num(float f) => f.ToString("R", CultureInfo.InvariantCulture);

        private static float Parse(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    }
}
