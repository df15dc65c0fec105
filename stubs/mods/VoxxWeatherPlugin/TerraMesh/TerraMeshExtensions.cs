// Stand-in for the LethalElements mod (not the mod itself): the TerraMesh code it carries, which
// turns a terrain into a mesh copy (the ground snow is rendered on) and, when asked, hides the
// terrain (not drawn, no trees, no rendering layers, collider off). Nothing puts the terrain back.
using UnityEngine;

namespace TerraMesh
{
    public static class TerraMeshExtensions
    {
        // A flat grid of resolution x resolution cells over the terrain's size, at the terrain's
        // place, with a collider of the same mesh.
        internal static GameObject Meshify(Terrain terrain, int resolution, bool hideTerrain)
        {
            Vector3 size = terrain.terrainData.size;
            var vertices = new Vector3[(resolution + 1) * (resolution + 1)];
            for (int z = 0, i = 0; z <= resolution; z++)
            {
                for (int x = 0; x <= resolution; x++, i++)
                    vertices[i] = new Vector3(size.x * x / resolution, 0f, size.z * z / resolution);
            }
            var mesh = new Mesh { vertices = vertices, bounds = new Bounds(size * 0.5f, size) };
            var copy = new GameObject(terrain.name + "_Mesh");
            copy.transform.position = terrain.transform.position;
            copy.AddComponent<MeshFilter>().sharedMesh = mesh;
            copy.AddComponent<MeshCollider>().sharedMesh = mesh;
            if (hideTerrain)
            {
                terrain.drawHeightmap = false;
                terrain.treeDistance = 0f;
                terrain.renderingLayerMask = 0;
                TerrainCollider collider = terrain.GetComponent<TerrainCollider>();
                if (collider != null) collider.enabled = false;
            }
            return copy;
        }
    }
}
