// Stand-in for the LethalCCTV mod (not the mod itself): the host's walkable-floor survey of each
// room, where cameras may be placed. The survey starts from the room's doors (floor straight under
// each doorway); in a room whose doors stand over no floor (Backdoors), it finds nothing and the
// room gets no camera.
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace Y4NGZCompany.Facility.Cameras.Placement
{
    public static partial class CameraPlacementSafety
    {
        public partial class Room
        {
            public Tile Tile;
            public List<Vector3> Floor = new List<Vector3>();
        }

        public static readonly Dictionary<Tile, Room> ByTile = new Dictionary<Tile, Room>();

        // Host, after the dungeon is generated: one call per room.
        public static void PrepareFloor(Tile tile)
        {
            var room = new Room { Tile = tile };
            ByTile[tile] = room;
            foreach (Doorway door in tile.GetComponentsInChildren<Doorway>())
            {
                if (Physics.Raycast(door.transform.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 2f)
                    && TryFloor(room, hit.point, out Vector3 floor))
                    room.Floor.Add(floor);
            }
        }

        // A floor point is kept when it lies inside the room's box.
        public static bool TryFloor(Room room, Vector3 point, out Vector3 floor)
        {
            floor = point;
            return room.Tile.Bounds.Contains(point);
        }
    }
}
