// Stand-in for DunGen's GlobalProp: a prop counted across the whole dungeon by group.
namespace DunGen
{
    public partial class GlobalProp : RandomProp
    {
        public int PropGroupID;
    }
}
