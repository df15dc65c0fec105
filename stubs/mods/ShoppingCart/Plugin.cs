// Stand-in for the ShoppingCart mod (not the mod itself): its plugin class, so that BepInEx loads
// the assembly.
using BepInEx;

namespace ShoppingCart
{
    [BepInPlugin("ShoppingCart", "ShoppingCart", "1.2.0")]
    public partial class Plugin : BaseUnityPlugin
    {
    }
}
