// Stand-in for DunGen's GameObjectChance: one weighted entry (a tile prefab) of a table.
using UnityEngine;

namespace DunGen
{
    public partial class GameObjectChance
    {
        public GameObject Value;

        public GameObjectChance()
        {
        }

        public GameObjectChance(GameObject value)
        {
            Value = value;
        }
    }
}
