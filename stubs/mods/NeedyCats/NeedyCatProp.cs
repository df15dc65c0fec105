// Stand-in for the NeedyCats mod (not the mod itself): the cat, which turns its NavMeshAgent back on
// every frame wherever it lies (the fault: "Failed to create agent" off the navmesh) and asks for a
// path without checking that the agent is on the navmesh.
using UnityEngine;
using UnityEngine.AI;

namespace NeedyCats
{
    public class NeedyCatProp : GrabbableObject
    {
        public NavMeshAgent agent;

        public override void Update()
        {
            base.Update();
            if (agent != null && !isHeld)
            {
                agent.enabled = true;
            }
        }

        public void SetDestinationToPosition(Vector3 position)
        {
            agent.SetDestination(position);
        }
    }
}
