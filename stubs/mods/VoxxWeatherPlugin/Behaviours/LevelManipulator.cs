// Stand-in for the LethalElements mod (not the mod itself): the snow's hold on the level. A snow
// turns every shown terrain into a mesh copy and hides the terrain; at its end the copies are
// removed but the terrains stay hidden, so a second snow the same day finds no ground.
using System.Collections.Generic;
using TerraMesh;
using UnityEngine;

namespace VoxxWeatherPlugin.Behaviours
{
    public class LevelManipulator : MonoBehaviour
    {
        private const int MeshResolution = 32;

        // The mesh copies the snow is rendered on.
        public List<GameObject> groundObjects = new List<GameObject>();

        // A snow starts: each terrain still drawn becomes ground (a hidden one is skipped).
        public void SetupLevelForSnow()
        {
            foreach (Terrain terrain in FindObjectsOfType<Terrain>())
            {
                if (terrain.drawHeightmap) groundObjects.Add(TerraMeshExtensions.Meshify(terrain, MeshResolution, true));
            }
            if (groundObjects.Count == 0) Debug.LogError("No ground objects to render snow on!");
        }

        // A snow ends: its ground copies are removed.
        public void ResetSnowVariables()
        {
            foreach (GameObject ground in groundObjects) Destroy(ground);
            groundObjects.Clear();
        }
    }
}
