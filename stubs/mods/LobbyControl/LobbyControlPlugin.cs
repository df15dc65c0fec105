// Stand-in for the LobbyControl mod (not the mod itself): its plugin class. When the local player
// takes his player object (joining), the mod registers its message handlers on that peer.
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using LobbyControl.Patches;

namespace LobbyControl
{
    [BepInPlugin("mattymatty.LobbyControl", "LobbyControl", "2.6.0")]
    public class LobbyControlPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("mattymatty.LobbyControl").Patch(AccessTools.Method(typeof(PlayerControllerB), "ConnectClientToPlayerObject"),
                postfix: new HarmonyMethod(typeof(JoinPatches), nameof(JoinPatches.RegisterMessages)));
        }
    }
}
