// Stand-in for the LethalCCTV mod (not the mod itself): the host's camera placement each round,
// one camera per room (HashSet<Tile>.Contains), so a giant room gets a single camera.
using System.Collections.Generic;
using DunGen;
using UnityEngine;
using Y4NGZCompany.Facility.Interior;

namespace Y4NGZCompany.Facility.Cameras
{
    public static partial class DungeonCameraSpawner
    {
        // Positions of the cameras placed this round.
        public static readonly List<Vector3> Cameras = new List<Vector3>();

        public static void RunSpawnPipeline(List<SupportPose> poses)
        {
            var served = new HashSet<Tile>();
            foreach (SupportPose pose in poses)
            {
                if (served.Contains(pose.Tile)) continue;
                served.Add(pose.Tile);
                Cameras.Add(pose.Position);
            }
        }
    }
}
