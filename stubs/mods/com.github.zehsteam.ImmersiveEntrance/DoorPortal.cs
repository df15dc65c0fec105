// Stand-in for the ImmersiveEntrance mod (not the mod itself): the "transparent" door showing the
// other side of the main entrance. Its screen hangs on a pivot placed at the entrance's origin.
using UnityEngine;
using com.github.zehsteam.ImmersiveEntrance.Objects;

namespace com.github.zehsteam.ImmersiveEntrance.MonoBehaviours
{
    public partial class DoorPortal : MonoBehaviour
    {
        private Transform _pivot;
        public DoorPortal LinkedPortal;

        public MainEntranceData MainEntrance { get; private set; }

        public void Initialize(MainEntranceData mainEntrance)
        {
            MainEntrance = mainEntrance;
            InitializePivot();
        }

        public void InitializePivot()
        {
            if (_pivot == null)
            {
                _pivot = new GameObject("Pivot").transform;
                _pivot.SetParent(transform, false);
            }
            Transform entrance = MainEntrance.EntranceTeleport.transform;
            _pivot.position = entrance.position;
            _pivot.rotation = entrance.rotation;
        }

        public void Link(DoorPortal other)
        {
            LinkedPortal = other;
            other.LinkedPortal = this;
        }
    }
}
