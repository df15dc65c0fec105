// Stand-in for the NeedyCats mod (not the mod itself): the cat food item, the component carried by
// its network prefab.
namespace NeedyCats
{
    public class CatFoodProp : GrabbableObject
    {
    }
}
