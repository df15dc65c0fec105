// Stand-in for the Arachnophilia mod (not the mod itself): the fake body of the spider's nest.
// After a wait, a body is made on this client and handed to the spider as the body it holds,
// even when it already holds a real one or is chasing: the real body is replaced by the fake.
using System.Collections;
using UnityEngine;

namespace Arachnophilia.Patches
{
    public static class SandSpiderUpdatePatch
    {
        public const float Delay = 2f;

        public static IEnumerator InstantiateRagdoll(SandSpiderAI spider)
        {
            yield return new WaitForSeconds(Delay);
            var body = new GameObject("Arachnophilia fake body").AddComponent<DeadBodyInfo>();
            body.attachedTo = spider.mouthTarget;
            spider.currentlyHeldBody = body;
        }
    }
}
