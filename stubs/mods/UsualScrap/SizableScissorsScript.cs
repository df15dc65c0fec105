// Stand-in for the UsualScrap mod (not the mod itself): the scissors snip in a loop while used.
// Dropping them stops the loop without checking it runs: dropped without having been used, the
// null coroutine throws ("routine is null") before the drop is done.
using System.Collections;
using UnityEngine;

namespace UsualScrap.Behaviors
{
    public partial class SizableScissorsScript : GrabbableObject
    {
        public Coroutine coroutine;
        public int snips;

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            if (coroutine == null) coroutine = StartCoroutine(SnipLoop());
            if (playerHeldBy != null) playerHeldBy.activatingItem = true;
        }

        private IEnumerator SnipLoop()
        {
            while (true)
            {
                snips++;
                yield return null;
            }
        }

        public override void DiscardItem()
        {
            StopCoroutine(coroutine);
            coroutine = null;
            if (playerHeldBy != null) playerHeldBy.activatingItem = false;
            base.DiscardItem();
        }
    }
}
