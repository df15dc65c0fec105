// Stand-in for the Matty's Fixes mod (not the mod itself): readable copies of an item's meshes, for
// the storm's lightning on metal items. An item is put among the "broken" ones, which the lightning
// skips, as soon as any of its meshes cannot be copied, an empty mesh on a child included, even
// when the model shown is fine.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MattyFixes.Patches
{
    public static class ItemPatches
    {
        public static readonly HashSet<Item> BrokenMeshItems = new HashSet<Item>();

        public static void CacheReadableMeshes(GameObject go)
        {
            GrabbableObject grabbable = go.GetComponent<GrabbableObject>();
            Item item = grabbable != null ? grabbable.itemProperties : null;
            foreach (MeshFilter filter in go.GetComponentsInChildren<MeshFilter>())
            {
                try
                {
                    GetReadableMesh(filter.sharedMesh);
                }
                catch (Exception)
                {
                    if (item != null) BrokenMeshItems.Add(item);
                    return;
                }
            }
        }

        // A readable copy of the mesh; an empty mesh cannot be copied.
        public static Mesh GetReadableMesh(Mesh mesh)
        {
            if (mesh.vertexCount == 0) throw new InvalidOperationException("mesh without vertices");
            return new Mesh { name = mesh.name + " (readable)", vertices = mesh.vertices };
        }
    }
}
