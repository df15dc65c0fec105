// Stand-in for the GoodItemScan mod (not the mod itself): its plugin.
using BepInEx;

namespace GoodItemScan
{
    [BepInPlugin("TestAccount666.GoodItemScan", "GoodItemScan", "1.0.0")]
    public class GoodItemScanPlugin : BaseUnityPlugin
    {
    }
}
