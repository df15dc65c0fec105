// Stand-in for the ImmersiveEntrance mod (not the mod itself): finds an entrance's parts by name
// among its direct children (and those of its "Doors" container). An interior whose inside
// entrance is a plain panel has none of them; a frame stored deeper (under a door) is not found.
using UnityEngine;
using com.github.zehsteam.ImmersiveEntrance.Objects;

namespace com.github.zehsteam.ImmersiveEntrance.Helpers
{
    public static partial class EntranceObjectsHelper
    {
        public static EntranceObjects GetEntranceObjects(EntranceTeleport entranceTeleport)
        {
            Transform container = entranceTeleport.transform.Find("Doors");
            return new EntranceObjects
            {
                ViewBlocker = Child(entranceTeleport.transform, container, "ViewBlocker"),
                DoorFrame = GetDoorFrame(entranceTeleport, container),
                DoorLeft = Child(entranceTeleport.transform, container, "DoorLeft"),
                DoorRight = Child(entranceTeleport.transform, container, "DoorRight"),
            };
        }

        public static GameObject GetDoorFrame(EntranceTeleport entranceTeleport, Transform visualDoorsContainer)
        {
            return Child(entranceTeleport.transform, visualDoorsContainer, "DoorFrame");
        }

        private static GameObject Child(Transform entrance, Transform container, string name)
        {
            Transform found = entrance.Find(name);
            if (found == null && container != null) found = container.Find(name);
            return found != null ? found.gameObject : null;
        }
    }
}
