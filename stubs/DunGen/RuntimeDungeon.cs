// Stand-in for DunGen's RuntimeDungeon: the scene component that holds the generator.
using UnityEngine;

namespace DunGen
{
    public partial class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
    }
}
