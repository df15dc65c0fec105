using System;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    // On a client, an Ooblterra enemy's SetTargetServerRpc is only sent by the enemy's owner; the
    // server and the owner behave as before.
    internal static class OoblterraTargetOwnerFix
    {
        internal static bool Apply(Harmony h)
        {
            Type t = TypeIndex.Find("Welcome_To_Ooblterra.Enemies.WTOEnemy");
            MethodInfo rpc = t != null ? AccessTools.Method(t, "SetTargetServerRpc") : null;
            if (rpc == null) return false;
            h.Patch(rpc, new HarmonyMethod(typeof(OoblterraTargetOwnerFix), "Prefix"), null);
            return true;
        }

        private static bool Prefix(NetworkBehaviour __instance)
        {
            NetworkManager net = NetworkManager.Singleton;
            // Offline, on the server, for the owner, or with no instance, the RPC runs as before.
            if (__instance == null || net == null || !net.IsListening || net.IsServer || __instance.IsOwner) return true;
            // A non-owning client sends nothing.
            return false;
        }
    }
}
