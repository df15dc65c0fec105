using HarmonyLib;
using Unity.Netcode.Transports.UTP;

namespace PeldaRex;

/// <summary>
/// Avant <c>UnityTransport.Initialize</c>, la file d'envoi (<see cref="UnityTransport.MaxPacketQueueSize"/>) est portée à 1024 paquets si elle est plus petite, pour qu'elle ne déborde pas (« Failed to send Pong »).
/// </summary>
internal static class TransportQueueSizeFix
{
    internal static bool Apply(Harmony h)
    {
        var cible = AccessTools.Method(typeof(UnityTransport), nameof(UnityTransport.Initialize));
        if (cible == null)
            return false;
        h.Patch(cible, prefix: new HarmonyMethod(typeof(TransportQueueSizeFix), nameof(Prefix)));
        return true;
    }

    private static void Prefix(UnityTransport __instance)
    {
        // The queue is only ever raised; a larger configured value is kept. It is set in a prefix
        // so the size is already in place when Initialize runs.
        if (__instance == null || __instance.MaxPacketQueueSize >= 1024)
            return;
        Plugin.Log.LogInfo($"Transport LAN : réserve d'envoi {__instance.MaxPacketQueueSize} → 1024 paquets (avant : « Failed to send Pong » au renvoi de l'équipe).");
        __instance.MaxPacketQueueSize = 1024;
    }
}
