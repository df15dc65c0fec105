// Stand-in for the CodeRebirth mod (not the mod itself): the crate's kind; half of the Mimic crates
// are drawn silent (their heartbeat source's object switched off).
namespace CodeRebirth.src.Content.Maps
{
    public enum CrateType
    {
        Wooden,
        Metal,
        WoodenMimic,
        MetalMimic
    }

    public partial class ItemCrate
    {
        public CrateType crateType;
    }
}
