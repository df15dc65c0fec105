// Stand-in for the LethalCCTV mod (not the mod itself): the lockdown gate placed on the inside of
// the main entrance door. The door is measured by its FIRST renderer, hidden ones included; on the
// game's main entrance that is a small hidden piece in front of the door, so the gate stands there,
// too narrow and too low.
using UnityEngine;

namespace Y4NGZCompany.Facility.Lockdown
{
    public static class LockdownGateSpawner
    {
        // During a lockdown: a gate at the measured doorway's centre, of its width and height.
        public static GameObject PlaceGate(Transform door)
        {
            Bounds doorway = MeasureDoorway(door);
            var gate = new GameObject("LockdownGate");
            gate.transform.position = doorway.center;
            gate.transform.localScale = new Vector3(doorway.size.x, doorway.size.y, 0.1f);
            return gate;
        }

        public static Bounds MeasureDoorway(Transform door)
        {
            return door.GetComponentInChildren<Renderer>(true).bounds;
        }
    }
}
