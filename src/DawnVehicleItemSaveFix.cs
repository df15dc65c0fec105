using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;

namespace PeldaRex
{
    // Un véhicule acheté au terminal est livré avec un objet secondaire (le manuel du Cruiser) que le
    // jeu ne sauvegarde jamais. La sauvegarde de DawnLib le parcourait quand même et écrivait
    // « doesn't have a DawnItemInfo ». Le temps de cette sauvegarde, ces objets passent pour des
    // objets de la scène, que DawnLib saute (comme DawnItemSaveFix) ; leur marque est rendue aussitôt
    // après.
    internal static class DawnVehicleItemSaveFix
    {
        private static PropertyInfo _isSceneObject;
        // Each hidden object with its previous IsSceneObject value.
        private static readonly List<KeyValuePair<NetworkObject, bool?>> Hidden = new List<KeyValuePair<NetworkObject, bool?>>();
        private static bool _logged;

        internal static bool Apply(Harmony h)
        {
            Type handler = TypeIndex.Find("Dawn.Internal.ItemSaveDataHandler");
            MethodInfo save = handler != null ? AccessTools.Method(handler, "SaveAllItems") : null;
            _isSceneObject = AccessTools.Property(typeof(NetworkObject), "IsSceneObject");
            if (save == null || _isSceneObject == null)
            {
                return false;
            }
            // First, so DawnItemSaveFix's prefix already sees these items as scene objects and
            // leaves them alone too.
            h.Patch(save,
                prefix: new HarmonyMethod(typeof(DawnVehicleItemSaveFix), nameof(HideVehicleItems)) { priority = Priority.First },
                finalizer: new HarmonyMethod(typeof(DawnVehicleItemSaveFix), nameof(GiveBack)));
            return true;
        }

        // The Items of every vehicle's secondary prefab, as the terminal sells them.
        private static HashSet<Item> VehicleItems()
        {
            var items = new HashSet<Item>();
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal == null || terminal.buyableVehicles == null) return items;
            foreach (BuyableVehicle vehicle in terminal.buyableVehicles)
            {
                if (vehicle == null || vehicle.secondaryPrefab == null) continue;
                GrabbableObject g = vehicle.secondaryPrefab.GetComponent<GrabbableObject>();
                if (g != null && g.itemProperties != null) items.Add(g.itemProperties);
            }
            return items;
        }

        private static void HideVehicleItems()
        {
            Hidden.Clear();
            try
            {
                HashSet<Item> items = VehicleItems();
                if (items.Count == 0) return;
                foreach (GrabbableObject g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
                {
                    if (g == null || g.itemProperties == null || !items.Contains(g.itemProperties) || g.NetworkObject == null) continue;
                    // IsSceneObject is nullable; an object already counted as a scene object is
                    // skipped by DawnLib without help.
                    bool? before = g.NetworkObject.IsSceneObject;
                    if (before == true) continue;
                    // Recorded before the change, so the finalizer can write it back even if
                    // SetValue throws.
                    Hidden.Add(new KeyValuePair<NetworkObject, bool?>(g.NetworkObject, before));
                    _isSceneObject.SetValue(g.NetworkObject, true, null);
                }
                if (Hidden.Count > 0 && !_logged)
                {
                    _logged = true;
                    Plugin.Log.LogInfo("Sauvegarde DawnLib : " + Hidden.Count + " objet(s) livré(s) avec un véhicule (manuel du Cruiser) laissé(s) hors de la sauvegarde, comme dans le jeu. Message affiché une seule fois.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Sauvegarde DawnLib (objets des véhicules) : " + e.Message);
            }
        }

        // Runs whether or not the save throws; the exception goes on unchanged.
        private static Exception GiveBack(Exception __exception)
        {
            foreach (KeyValuePair<NetworkObject, bool?> h in Hidden)
            {
                try { if (h.Key != null) _isSceneObject.SetValue(h.Key, h.Value, null); } catch { }
            }
            Hidden.Clear();
            return __exception;
        }
    }
}
