// Stand-in for the game's AISearchRoutine (Assembly-CSharp): an enemy's search over AI nodes.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public partial class AISearchRoutine
{
    public List<GameObject> unsearchedNodes = new List<GameObject>();
    public bool inProgress;
}
