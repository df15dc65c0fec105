using System;
using System.Collections;
using HarmonyLib;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    /// Y4NGZUpgrades 1.4.2 (Heldstow) : « ThrowObjectClientRpc … currentlyHeldObjectServer which is null »
    /// et « PlaceObjectClientRpc … on object ( a ) which is not equal to the object grabbed (null) »
    /// sur un client quand un pair lance/pose l'objet que le client venait de ranger dans le dos.
    /// Le RPC de main arrive alors que l'objet est encore rangé chez nous.
    /// Correctif : au RPC du pair, s'il nous RESTE l'objet rangé (entrée encore présente),
    /// le ressortir tout de suite via Finish(restore: true) ; l'état du propriétaire fait foi.
    /// Si l'objet n'est plus chez nous ou n'est pas le même, on n'y touche pas.
    internal static class RemoteStowSyncFix
    {
        private static System.Reflection.FieldInfo _entries;
        private static System.Reflection.FieldInfo _item;
        private static System.Reflection.MethodInfo _finish;
        private static int _done;

        internal static bool Apply(Harmony h)
        {
            var svc = TypeIndex.Find("Y4NGZUpgrades.Interactive.HeldItemStowService");
            if (svc == null)
                return false;
            // Static field, read with a null target.
            _entries = AccessTools.Field(svc, "Entries");
            var entry = AccessTools.Inner(svc, "StowEntry");
            _item = entry != null ? AccessTools.Field(entry, "Item") : null;
            _finish = AccessTools.Method(svc, "Finish");
            // Any missing member leaves both RPCs unpatched.
            if (_entries == null || _item == null || _finish == null)
                return false;
            var throwM = AccessTools.Method(typeof(PlayerControllerB), "ThrowObjectClientRpc");
            var placeM = AccessTools.Method(typeof(PlayerControllerB), "PlaceObjectClientRpc");
            if (throwM == null || placeM == null)
                return false;
            // Prefixes run before the RPC body, so a returned item is already in hand when the
            // original checks the held object.
            h.Patch(throwM, prefix: new HarmonyMethod(typeof(RemoteStowSyncFix), nameof(ThrowPrefix)));
            h.Patch(placeM, prefix: new HarmonyMethod(typeof(RemoteStowSyncFix), nameof(PlacePrefix)));
            return true;
        }

        private static void ThrowPrefix(PlayerControllerB __instance, NetworkObjectReference grabbedObject)
        {
            Sync(__instance, grabbedObject, "lâcher");
        }

        private static void PlacePrefix(PlayerControllerB __instance, NetworkObjectReference grabbedObject)
        {
            Sync(__instance, grabbedObject, "poser");
        }

        private static void Sync(PlayerControllerB player, NetworkObjectReference grabbedObject, string what)
        {
            try
            {
                // Owner RPCs and players already holding something are skipped.
                if (player == null || player.IsOwner || player.currentlyHeldObjectServer != null)
                    return; // c'est nous, ou l'objet est déjà en main : rien à sauver
                // Keyed by player. A field that is not an IDictionary gives null, and nothing is
                // done.
                var dict = _entries.GetValue(null) as System.Collections.IDictionary;
                if (dict == null || !dict.Contains(player))
                    return; // plus d'entrée de rangement : rien à sauver
                var entry = dict[player];
                var item = _item.GetValue(entry) as GrabbableObject;
                // TryGet fails when the reference does not resolve here, and the entry is then
                // left alone.
                if (item == null || !grabbedObject.TryGet(out var netObj) || netObj == null ||
                    netObj.gameObject != item.gameObject)
                    return; // pas le même objet : on ne touche à rien
                // Static call with (player, entry, restore = true). Signature mismatches make
                // Invoke throw, which the catch below logs.
                _finish.Invoke(null, new object[] { player, entry, true });
                _done++;
                // Only the first 5 restores are logged.
                if (_done <= 5)
                {
                    Plugin.Log.LogInfo("Y4NGZUpgrades : « " + item.name + " » rangé chez nous pendant l'animation de " +
                        "« " + player.playerUsername + " » : ressorti avant son " + what + " (l'état du propriétaire " +
                        "fait foi ; avant : « ThrowObjectClientRpc … currentlyHeldObjectServer which is null »). " +
                        "Objet en main maintenant : " + (player.currentlyHeldObjectServer == item ? "oui" : "non") + ".");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Y4NGZUpgrades : remise en main avant le " + what + " impossible (" + e.Message + ").");
            }
        }
    }
}
