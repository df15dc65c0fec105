// Stand-in for DunGen's GameObjectChanceTable: the weighted entries of a tile set.
using System.Collections.Generic;

namespace DunGen
{
    public partial class GameObjectChanceTable
    {
        public List<GameObjectChance> Weights = new List<GameObjectChance>();
    }
}
