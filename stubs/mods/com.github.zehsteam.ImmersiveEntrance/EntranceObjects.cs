// Stand-in for the ImmersiveEntrance mod (not the mod itself): the parts of an entrance the
// "transparent" door is built from, and what the mod keeps of the main entrance on each side.
using UnityEngine;
using com.github.zehsteam.ImmersiveEntrance.MonoBehaviours;

namespace com.github.zehsteam.ImmersiveEntrance.Objects
{
    public partial class EntranceObjects
    {
        public GameObject ViewBlocker;
        public GameObject DoorFrame;
        public GameObject DoorLeft;
        public GameObject DoorRight;

        public bool IsComplete => ViewBlocker != null && DoorFrame != null && DoorLeft != null && DoorRight != null;
    }

    public partial class MainEntranceData
    {
        public EntranceTeleport EntranceTeleport { get; private set; }
        public EntranceObjects EntranceObjects { get; private set; }
        public DoorPortal DoorPortal { get; private set; }

        public MainEntranceData(EntranceTeleport entranceTeleport, EntranceObjects entranceObjects, DoorPortal doorPortal)
        {
            EntranceTeleport = entranceTeleport;
            EntranceObjects = entranceObjects;
            DoorPortal = doorPortal;
        }
    }
}
