// Stand-in for the DawnLib mod (not the mod itself): the interface DawnLib's preloader adds to the
// game's own types (here Item) so that each carries its DawnLib info. The real mod injects it into
// the game's assembly at preload; the stand-in keeps it in this tiny assembly of its own, referenced
// by the game stand-in (whose Item implements it) and by the DawnLib stand-in.
namespace Dawn.Interfaces
{
    public interface IDawnObject
    {
        // The object's DawnLib info (a Dawn.DawnItemInfo for an Item); null while DawnLib has not
        // registered it.
        object DawnInfo { get; set; }
    }
}
