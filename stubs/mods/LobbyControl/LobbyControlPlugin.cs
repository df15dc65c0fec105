// Stand-in for the LobbyControl mod (not the mod itself): its plugin class.
using BepInEx;

namespace LobbyControl
{
    [BepInPlugin("mattymatty.LobbyControl", "LobbyControl", "2.6.0")]
    public class LobbyControlPlugin : BaseUnityPlugin
    {
    }
}
