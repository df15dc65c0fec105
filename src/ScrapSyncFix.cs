/*
 * Drops scrap entries that no longer resolve before their values are sent to players. When the
 * wait method is patched, WaitPrefix records object names by network id from its first argument.
 * SyncPrefix, on the host only, rebuilds the reference and value arrays without the broken entries
 * and logs what was removed, using those names. Because both arrays are passed by ref, the
 * original RPC sends the filtered copies.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Unity.Netcode;

namespace PeldaRex
{
    // « SyncScrapValuesClientRpc » envoie aux joueurs une référence réseau
    // (« NetworkObjectReference ») par scrap apparu. Un objet retiré entre-temps donne, côté
    // joueurs : « Failed to get networkobject reference for scrap ».
    // On retire ces entrées (et leurs valeurs) juste avant l'envoi ; les noms relevés au début
    // de l'attente servent au journal.
    internal static class ScrapSyncFix
    {
        /// <summary>
        /// Filled again on each call to the wait method; ids that were never recorded are logged as
        /// "objet inconnu".
        /// </summary>
        private static readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();
        private static int _removed;

        internal static bool Apply(Harmony h)
        {
            var m = AccessTools.Method(typeof(RoundManager), "SyncScrapValuesClientRpc");
            var wait = AccessTools.Method(typeof(RoundManager), "waitForScrapToSpawnToSync");
            if (m == null) return false;
            var ps = m.GetParameters();
            // The prefix rewrites __0 and __1 by position, so it is only installed when the
            // signature is exactly (NetworkObjectReference[], int[]).
            if (ps.Length != 2 || ps[0].ParameterType != typeof(NetworkObjectReference[])
                || ps[1].ParameterType != typeof(int[])) return false;
            // The name capture is optional; only a two-parameter wait method is patched.
            if (wait != null && wait.GetParameters().Length == 2)
                h.Patch(wait, prefix: new HarmonyMethod(typeof(ScrapSyncFix), nameof(WaitPrefix)));
            h.Patch(m, prefix: new HarmonyMethod(typeof(ScrapSyncFix), nameof(SyncPrefix)));
            return true;
        }

        private static void WaitPrefix(NetworkObjectReference[] __0)
        {
            try
            {
                Names.Clear();
                if (__0 == null) return;
                foreach (var r in __0)
                {
                    NetworkObject ob;
                    if (r.TryGet(out ob) && ob != null) Names[r.NetworkObjectId] = ob.gameObject.name;
                }
            }
            catch (Exception) { }
        }

        private static void SyncPrefix(ref NetworkObjectReference[] __0, ref int[] __1)
        {
            try
            {
                // Only the host changes the arrays; on other machines, or with a null array, the
                // call goes through unchanged.
                if (!Plugin.IsHost || __0 == null || __1 == null) return;
                List<int> bad = null;
                for (int i = 0; i < __0.Length; i++)
                {
                    NetworkObject ob;
                    if (__0[i].TryGet(out ob) && ob != null) continue;
                    if (bad == null) bad = new List<int>();
                    bad.Add(i);
                }
                // When every reference resolves, the original arrays are kept as they are.
                if (bad == null) return;
                var keptRefs = new List<NetworkObjectReference>(__0.Length);
                var keptVals = new List<int>(__1.Length);
                var removed = new List<string>();
                // Values are kept at the same index as their reference, so the two arrays stay
                // paired. With refs [A, B, C], values [10, 20, 30] and B unresolvable, the result
                // is [A, C] and [10, 30]. A value is skipped if the value array is shorter.
                for (int i = 0; i < __0.Length; i++)
                {
                    if (bad.Contains(i))
                    {
                        string nm;
                        removed.Add((Names.TryGetValue(__0[i].NetworkObjectId, out nm)
                            ? "« " + nm + " »" : "objet inconnu") + " (n° " + __0[i].NetworkObjectId + ")");
                        continue;
                    }
                    keptRefs.Add(__0[i]);
                    if (i < __1.Length) keptVals.Add(__1[i]);
                }
                __0 = keptRefs.ToArray();
                __1 = keptVals.ToArray();
                // _removed adds up the entries dropped across all calls.
                _removed += bad.Count;
                Plugin.Log.LogInfo("Valeurs du scrap : " + bad.Count + " objet(s) retiré(s) par un mod "
                    + "dans les 11 s après leur apparition, plus envoyés aux joueurs (évite "
                    + "« Failed to get networkobject reference for scrap ») : "
                    + string.Join(", ", removed.ToArray()) + ".");
            }
            catch (Exception e)
            {
                // If anything here fails, the arrays are left as the caller passed them and the
                // RPC sends them unfiltered.
                Plugin.Log.LogWarning("Valeurs du scrap : vérification impossible (" + e.Message + ").");
            }
        }
    }
}
