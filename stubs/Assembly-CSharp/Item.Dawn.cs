// Stand-in for the game's Item (Assembly-CSharp) as DawnLib leaves it: DawnLib's preloader injects
// Dawn.Interfaces.IDawnObject into the game's assembly, so every Item carries its DawnLib info
// (set by DawnLib when it registers the item; null for an item it does not know). The interface
// lives in stubs/mods/DawnLib.Interfaces for that reason.
public partial class Item : Dawn.Interfaces.IDawnObject
{
    public object DawnInfo { get; set; }
}
