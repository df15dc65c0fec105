// Stand-in for the Y4NGZ mod holding the flamethrower (not the mod itself): the flamethrower item,
// the component carried by its network prefab.
namespace Y4NGZCompany.Items.Flamethrower
{
    public class FlamethrowerItem : GrabbableObject
    {
    }
}
