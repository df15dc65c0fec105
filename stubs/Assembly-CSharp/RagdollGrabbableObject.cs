// Stand-in for the game's RagdollGrabbableObject (Assembly-CSharp): a player's body carried as an
// item (only its type is tested).
public partial class RagdollGrabbableObject : GrabbableObject
{
}
