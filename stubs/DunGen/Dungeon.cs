// Stand-in for DunGen's Dungeon: the generated dungeon, whose tiles are its children.
using System.Collections.ObjectModel;
using UnityEngine;

namespace DunGen
{
    public partial class Dungeon : MonoBehaviour
    {
        public ReadOnlyCollection<Tile> AllTiles => new ReadOnlyCollection<Tile>(GetComponentsInChildren<Tile>(true));
    }
}
