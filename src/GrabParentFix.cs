using System;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    // On a client, grabbing an item turns the item's NetworkObject.AutoObjectParentSync off around
    // PlayerControllerB.GrabObjectClientRpc and turns it back on afterwards. Items whose property was
    // already off are left alone.
    internal static class GrabParentFix
    {
        internal static bool Apply(Harmony h)
        {
            var m = AccessTools.Method(typeof(GameNetcodeStuff.PlayerControllerB), "GrabObjectClientRpc");
            if (m == null) return false;
            h.Patch(m,
                prefix: new HarmonyMethod(typeof(GrabParentFix), nameof(Prefix)),
                finalizer: new HarmonyMethod(typeof(GrabParentFix), nameof(Finalizer)));
            return true;
        }

        private static void Prefix(NetworkObjectReference grabbedObject, out NetworkObject __state)
        {
            __state = null;
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                // Clients only; the host and offline play are left untouched.
                if (nm == null || !nm.IsListening || nm.IsServer) return;
                if (!grabbedObject.TryGet(out NetworkObject obj, null)) return;
                // An item whose sync was already off leaves __state null, so the finalizer never
                // turns it on.
                if (obj == null || !obj.AutoObjectParentSync) return;
                obj.AutoObjectParentSync = false;
                __state = obj;
            }
            catch (Exception) { }
        }

        private static Exception Finalizer(NetworkObject __state, Exception __exception)
        {
            // A finalizer also runs when the RPC throws, so the property is always restored.
            if (__state != null) __state.AutoObjectParentSync = true;
            // Returning the exception rethrows it.
            return __exception; // never swallowed
        }
    }
}
