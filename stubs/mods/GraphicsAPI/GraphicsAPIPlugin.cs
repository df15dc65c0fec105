// Stand-in for the GraphicsAPI mod (not the mod itself): its plugin.
using BepInEx;

namespace GraphicsAPI
{
    [BepInPlugin("GraphicsAPI", "GraphicsAPI", "1.0.0")]
    public partial class GraphicsAPIPlugin : BaseUnityPlugin
    {
    }
}
