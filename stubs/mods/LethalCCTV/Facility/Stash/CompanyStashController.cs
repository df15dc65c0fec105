// Stand-in for the LethalCCTV mod (not the mod itself): the Company stash's loot. Each item put in
// the stash is frozen (kinematic) and then stopped, which makes Unity warn about a velocity set on
// a kinematic body for every item.
using UnityEngine;

namespace Y4NGZCompany.Facility.Stash
{
    public static partial class CompanyStashController
    {
        public static void PrepareStashLoot(GrabbableObject item)
        {
            Rigidbody body = item.GetComponent<Rigidbody>();
            body.isKinematic = true;
            body.velocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }
    }
}
