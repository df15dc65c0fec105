// Stand-in for the CodeRebirth mod (not the mod itself): the SnailCat item, which wakes up (the item
// goes, the creature that takes its place is left out) as soon as nobody holds it, even when it is
// stored in the ship.
using UnityEngine;

namespace CodeRebirth.src.Content.Items
{
    public partial class FakeSnailCat : GrabbableObject
    {
        public override void Update()
        {
            base.Update();
            if (isHeld) return;
            Destroy(gameObject);
        }
    }
}
