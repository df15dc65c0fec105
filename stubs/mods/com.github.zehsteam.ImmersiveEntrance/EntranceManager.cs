// Stand-in for the ImmersiveEntrance mod (not the mod itself): spawns a portal on each side of the
// main entrance (id 0) and links the two once the interior is generated. An entrance missing one of
// its parts gets no portal ("missing ..."); linking then assumes both sides exist: on a moon
// without a main door inside (the Company) or with an unknown door it fails every round.
using UnityEngine;
using com.github.zehsteam.ImmersiveEntrance.Helpers;
using com.github.zehsteam.ImmersiveEntrance.MonoBehaviours;
using com.github.zehsteam.ImmersiveEntrance.Objects;

namespace com.github.zehsteam.ImmersiveEntrance.Managers
{
    public static partial class EntranceManager
    {
        private static bool _linkedMainEntrancePortals;

        public static MainEntranceData OutsideMainEntrance { get; private set; }
        public static MainEntranceData InsideMainEntrance { get; private set; }

        public static void SpawnDoorPortal(EntranceTeleport entranceTeleport)
        {
            if (entranceTeleport.entranceId != 0) return;
            EntranceObjects objects = EntranceObjectsHelper.GetEntranceObjects(entranceTeleport);
            if (!objects.IsComplete)
            {
                Debug.LogError("[ImmersiveEntrance] « " + entranceTeleport.name + " » : missing " + Missing(objects) + ".");
                return;
            }
            var portal = new GameObject("DoorPortal").AddComponent<DoorPortal>();
            portal.transform.SetParent(entranceTeleport.transform, false);
            var data = new MainEntranceData(entranceTeleport, objects, portal);
            portal.Initialize(data);
            if (entranceTeleport.isEntranceToBuilding) OutsideMainEntrance = data;
            else InsideMainEntrance = data;
        }

        public static void LinkMainEntrancePortals()
        {
            if (_linkedMainEntrancePortals) return;
            OutsideMainEntrance.DoorPortal.Link(InsideMainEntrance.DoorPortal);
            _linkedMainEntrancePortals = true;
        }

        public static void Reset()
        {
            OutsideMainEntrance = null;
            InsideMainEntrance = null;
            _linkedMainEntrancePortals = false;
        }

        private static string Missing(EntranceObjects objects)
        {
            if (objects.ViewBlocker == null) return "ViewBlocker";
            if (objects.DoorFrame == null) return "DoorFrame";
            return objects.DoorLeft == null ? "DoorLeft" : "DoorRight";
        }
    }
}
