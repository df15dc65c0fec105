// Stand-in for the game's FlashlightItem (Assembly-CSharp): a flashlight (only its type is tested).
public partial class FlashlightItem : GrabbableObject
{
}
