// Stand-in for the LethalCCTV mod (not the mod itself): a pose found for a camera or a support
// (stash, console) in a room of the dungeon.
using DunGen;
using UnityEngine;

namespace Y4NGZCompany.Facility.Interior
{
    public partial class SupportPose
    {
        public Tile Tile;
        public Vector3 Position;
    }
}
