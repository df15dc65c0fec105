// Stand-in for the DawnLib mod (not the mod itself): its hook on the ship furniture's Awake
// (PlaceableShipObject), which tracks the furniture for its save and, once the furniture's network
// object is spawned, parents it under the ship. Faults included: an object carrying the furniture
// component without a parent object (interior decor) throws "Parent object is null"; furniture whose
// model refuses network parenting (AutoObjectParentSync = false) fails the parenting and logs
// "Dawn — parenting of object … failed".
using System;
using System.Collections.Generic;
using Dawn.Utils;
using Unity.Netcode;
using UnityEngine;

namespace Dawn.Internal
{
    public static partial class SaveDataPatch
    {
        // Furniture tracked for DawnLib's save.
        public static readonly List<PlaceableShipObject> TrackedPlaceables = new List<PlaceableShipObject>();

        // On.PlaceableShipObject.Awake hook: orig is the game's Awake.
        public static void OnPlaceableShipObjectAwake(Action<PlaceableShipObject> orig, PlaceableShipObject self)
        {
            orig(self);
            if (self.parentObject == null) throw new NullReferenceException("Parent object is null");
            NetworkObject furniture = self.parentObject.GetComponent<NetworkObject>();
            TrackedPlaceables.Add(self);
            furniture.OnSpawn(() =>
            {
                NetworkObject ship = StartOfRound.Instance.elevatorTransform.GetComponent<NetworkObject>();
                if (!furniture.TrySetParent(ship, true))
                    Debug.LogWarning("Dawn — parenting of object " + furniture.name + " failed");
            });
        }
    }
}
