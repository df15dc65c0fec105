// Stand-in for the game's UnlockablesList (Assembly-CSharp): the ship's furniture and suits.
using System.Collections.Generic;
using UnityEngine;

public partial class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}
