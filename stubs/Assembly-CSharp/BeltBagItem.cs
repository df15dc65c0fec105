// Stand-in for the game's BeltBagItem (Assembly-CSharp): a bag holding other items.
using System.Collections.Generic;

public partial class BeltBagItem : GrabbableObject
{
    public List<GrabbableObject> objectsInBag = new List<GrabbableObject>();
}
