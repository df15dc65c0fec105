using HarmonyLib;
using Unity.Netcode.Transports.UTP;

namespace PeldaRex
{
    /// <summary>
    /// Délai de déconnexion d'un joueur muet avec UnityTransport (mode LAN).
    ///
    /// Au démarrage du serveur ou du client, DisconnectTimeoutMS est porté à Seconds secondes s'il est plus court.
    /// </summary>
    internal static class LanTimeout
    {
        /// <summary>
        /// At zero or below, Apply patches nothing.
        /// </summary>
        internal static int Seconds;

        public static bool Apply(Harmony harmony)
        {
            var type = typeof(UnityTransport);
            var start = AccessTools.Method(type, "StartServer");
            var join = AccessTools.Method(type, "StartClient");
            if (start == null || join == null || Seconds <= 0) return false;
            var prefix = new HarmonyMethod(typeof(LanTimeout), nameof(Prefix));
            harmony.Patch(start, prefix: prefix);
            harmony.Patch(join, prefix: prefix);
            return true;
        }

        /// <summary>
        /// Runs before StartServer and StartClient, so the value applies to the connection being
        /// started. It only ever raises the delay.
        /// </summary>
        private static void Prefix(UnityTransport __instance)
        {
            var wanted = Seconds * 1000;
            if (__instance.DisconnectTimeoutMS >= wanted) return;
            Plugin.Log.LogInfo("Mode LAN : délai avant déconnexion d'un joueur muet porté de "
                + (__instance.DisconnectTimeoutMS / 1000) + " s à " + Seconds + " s.");
            __instance.DisconnectTimeoutMS = wanted;
        }
    }
}
