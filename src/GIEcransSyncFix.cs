using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    // GeneralImprovements envoie à ses joueurs, par `NetworkHelper.SyncMonitorsFromHostClientRpc(usingMoreMonitors)`, une valeur « écrans en plus » qui peut différer du réglage de l'hôte. Correctif : chez l'hôte, avant l'envoi, la valeur est remplacée par `UseBetterMonitors && AddMoreBetterMonitors`, lus dans les réglages du mod au moment de l'envoi.
    internal static class GIEcransSyncFix
    {
        private static FieldInfo _stage;
        private static PropertyInfo _better;
        private static PropertyInfo _more;
        private static bool _dit;

        internal static bool Apply(Harmony h)
        {
            var helper = TypeIndex.Find("GeneralImprovements.Utilities.NetworkHelper");
            var plugin = TypeIndex.Find("GeneralImprovements.Plugin");
            if (helper == null || plugin == null) return false;
            var m = AccessTools.Method(helper, "SyncMonitorsFromHostClientRpc");
            // Read by name from NetworkBehaviour. If it is absent the RPC is not patched.
            _stage = AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage");
            // les réglages du mod, lus à chaque envoi.
            _better = AccessTools.Property(plugin, "UseBetterMonitors");
            _more = AccessTools.Property(plugin, "AddMoreBetterMonitors");
            if (m == null || _stage == null || _better == null || _more == null) return false;
            // le relais à réécrire : SyncMonitorsFromHostClientRpc(bool usingMoreMonitors).
            var p0 = m.GetParameters();
            // The prefix binds `ref bool usingMoreMonitors` by name, so the first parameter must
            // carry that name.
            if (p0.Length == 0 || p0[0].Name != "usingMoreMonitors") return false;
            h.Patch(m, prefix: new HarmonyMethod(typeof(GIEcransSyncFix), nameof(Prefix)));
            return true;
        }

        private static bool Lire(PropertyInfo p)
        {
            // A property that is null or not a ConfigEntry<bool> reads as false.
            var c = p.GetValue(null, null) as ConfigEntry<bool>;
            return c != null && c.Value;
        }

        // Seul l'hôte corrige la valeur, à l'envoi ; l'exécution du relais chez le joueur qui reçoit est laissée telle quelle.
        private static void Prefix(object __instance, ref bool usingMoreMonitors)
        {
            try
            {
                var nb = __instance as NetworkBehaviour;
                // Stage 1 is the run on the receiving side. That run keeps the value it received.
                if (nb == null || Convert.ToInt32(_stage.GetValue(nb)) == 1) return;
                if (nb.NetworkManager == null || !nb.NetworkManager.IsServer) return;
                // Both settings must be on. Example: better monitors on and more monitors off
                // sends false.
                bool voulu = Lire(_better) && Lire(_more);
                // A value that already matches is sent as is and not logged.
                if (usingMoreMonitors == voulu) return;
                usingMoreMonitors = voulu;
                if (!_dit) { _dit = true; Plugin.Log.LogInfo($"Écrans (GeneralImprovements) : envoyé aux joueurs « écrans en plus : {(voulu ? "oui" : "non")} » (avant : la valeur des écrans améliorés, refusée par le joueur ; B-337)."); }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Écrans (GeneralImprovements) : valeur envoyée pas corrigée ({ex.Message})."); }
        }
    }
}
