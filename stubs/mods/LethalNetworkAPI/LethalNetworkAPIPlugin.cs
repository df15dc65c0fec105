// Stand-in for the LethalNetworkAPI mod (not the mod itself), its 3.4 build: the plugin. Each time
// a NetworkManager starts (host or client), a message handler is made for that session; every
// frame, the local handler checks the network variables for changes to send.
using BepInEx;
using HarmonyLib;
using LethalNetworkAPI.Internal;
using Unity.Netcode;

namespace LethalNetworkAPI
{
    [BepInPlugin("LethalNetworkAPI", "LethalNetworkAPI", "3.4.0")]
    public class LethalNetworkAPIPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("LethalNetworkAPI").Patch(AccessTools.Method(typeof(NetworkManager), "Initialize"),
                postfix: new HarmonyMethod(typeof(LethalNetworkAPIPlugin), nameof(AfterInitialize)));
        }

        // Netcode's messaging manager exists from here on, before the connection is made.
        private static void AfterInitialize(NetworkManager __instance) => UnnamedMessageHandler.Start(__instance);

        private void Update()
        {
            UnnamedMessageHandler handler = UnnamedMessageHandler.Instance;
            if (handler != null && handler.NetworkManager.IsListening) handler.CheckVariablesForChanges();
        }
    }
}
