// Stand-in for the game's AllItemsList (Assembly-CSharp): the list of every item of the game.
using System.Collections.Generic;
using UnityEngine;

public partial class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}
