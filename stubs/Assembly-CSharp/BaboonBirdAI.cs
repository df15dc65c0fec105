// Stand-in for the game's BaboonBirdAI (Assembly-CSharp): the Baboon Hawk, its scouting group and
// its rest-mode RPC.
using UnityEngine;

public partial class BaboonBirdAI : EnemyAI
{
    public BaboonHawkGroup scoutingGroup;

    // A follower keeps near its group's leader; a destroyed leader still listed breaks this.
    public override void DoAIInterval()
    {
        base.DoAIInterval();
        if (scoutingGroup == null || scoutingGroup.leader == this)
            return;
        destination = scoutingGroup.leader.transform.position;
    }

    // Leaves the group; when the leader leaves, the next member leads.
    public void LeaveCurrentScoutingGroup(bool sync)
    {
        BaboonHawkGroup group = scoutingGroup;
        if (group == null)
            return;
        scoutingGroup = null;
        group.members.Remove(this);
        if ((object)group.leader == this)
            group.leader = group.members.Count > 0 ? group.members[0] : null;
    }

    // Puts the bird to rest; the animator is used as it is (null before Start).
    public void EnemyEnterRestModeClientRpc(bool sleep)
    {
        creatureAnimator.SetBool("sleeping", sleep);
    }
}
