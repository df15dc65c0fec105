// Stand-in for the game's BaboonHawkGroup (Assembly-CSharp): a scouting group of Baboon Hawks.
using System.Collections.Generic;

public partial class BaboonHawkGroup
{
    public BaboonBirdAI leader;
    public List<BaboonBirdAI> members = new List<BaboonBirdAI>();
}
