// Stand-in for DunGen's Tile: a room of the dungeon, its place in the plan, its unused doorways
// and its stored bounds.
using System.Collections.Generic;
using UnityEngine;

namespace DunGen
{
    public partial class Tile : MonoBehaviour
    {
        public TilePlacementData Placement = new TilePlacementData();
        public List<Doorway> UnusedDoorways = new List<Doorway>();

        // World-space box of the tile, as stored (the game uses it to find the room a player is
        // in); settable so a prefab can carry its own.
        public Bounds Bounds { get; set; }

        // Recomputes the box from the tile's renderers. A box of zero or negative size is
        // reported as an error (with the tile's object as context) and kept as it is.
        public void RecalculateBounds()
        {
            Bounds box = default(Bounds);
            bool any = false;
            foreach (Renderer r in GetComponentsInChildren<Renderer>())
            {
                if (!any)
                {
                    box = r.bounds;
                    any = true;
                    continue;
                }
                box.Encapsulate(r.bounds);
            }
            Vector3 size = box.size;
            if (size.x <= 0f || size.y <= 0f || size.z <= 0f)
                Debug.LogError("DunGen: tile '" + name + "' has automatic bounds that are zero or negative in size.", gameObject);
            Bounds = box;
        }
    }
}
