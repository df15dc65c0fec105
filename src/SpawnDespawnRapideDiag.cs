/*
 * Creation is a postfix and destruction a prefix on Netcode's spawn manager, both acting only on
 * the server. The two share a dictionary of creation times keyed by NetworkObjectId. A destruction
 * looks up its entry and removes it, then measures the elapsed time. If that is short, it logs the
 * stack's non-Netcode callers once per cleaned object name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    // Chez l'hôte, repère les objets réseau détruits moins de 1,5 s après leur création locale et journalise, une fois par nom d'objet (40 noms au plus), les premiers appelants hors Netcode qui les ont détruits.
    internal static class SpawnDespawnRapideDiag
    {
        internal static bool Apply(Harmony h)
        {
            // The exact six-parameter overload is requested; if the signature differs the lookup
            // returns null and Apply declines to patch.
            var spawnLocal = AccessTools.Method(typeof(NetworkSpawnManager), "SpawnNetworkObjectLocally", new[] { typeof(NetworkObject), typeof(ulong), typeof(bool), typeof(bool), typeof(ulong), typeof(bool) });
            var onDespawn = AccessTools.Method(typeof(NetworkSpawnManager), "OnDespawnObject");
            if (spawnLocal == null || onDespawn == null) return false;
            h.Patch(spawnLocal, postfix: new HarmonyMethod(typeof(SpawnDespawnRapideDiag), nameof(ApresCreation)));
            h.Patch(onDespawn, prefix: new HarmonyMethod(typeof(SpawnDespawnRapideDiag), nameof(AvantDestruction)));
            return true;
        }

        private static void ApresCreation(NetworkObject networkObject)
        {
            try
            {
                if (networkObject == null || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
                // Entries for objects never despawned would pile up, so the table is emptied past
                // 4000. A quick despawn just after that clear finds no entry and is not reported.
                if (_nes.Count > 4000) _nes.Clear();
                // realtimeSinceStartup is unaffected by time scale, so pauses or slow motion do
                // not skew the measured delay.
                _nes[networkObject.NetworkObjectId] = Time.realtimeSinceStartup;
            }
            catch { }
        }

        private static readonly Dictionary<ulong, float> _nes = new Dictionary<ulong, float>();
        private static readonly HashSet<string> _dits = new HashSet<string>();

        private static void AvantDestruction(NetworkObject networkObject)
        {
            try
            {
                if (networkObject == null || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
                // objet créé ici et détruit moins de 1,5 s plus tard.
                float a;
                if (!_nes.TryGetValue(networkObject.NetworkObjectId, out a)) return;
                // Removing the entry means each creation is measured once, and a reused id starts
                // from its new creation time.
                _nes.Remove(networkObject.NetworkObjectId);
                float duree = Time.realtimeSinceStartup - a;
                // Created at 10.2 s and despawned at 11.5 s gives 1.3 s, which is reported;
                // despawned at 12.0 s gives 1.8 s, which is skipped.
                if (duree > 1.5f) return;
                string nom = networkObject.gameObject.name.Replace("(Clone)", "");
                // Names lose "(Clone)" so every instance of one prefab shares a slot; a repeated
                // name or a full set of 40 stops here.
                if (_dits.Count >= 40 || !_dits.Add(nom)) return;
                // Skipping one frame leaves out this prefix itself; false skips file and line
                // lookup.
                var frames = new StackTrace(1, false).GetFrames();
                var appelants = new List<string>();
                if (frames != null)
                {
                    foreach (var f in frames)
                    {
                        var m = f.GetMethod();
                        if (m == null || m.DeclaringType == null) continue;
                        string fqn = m.DeclaringType.FullName + "." + m.Name;
                        // Netcode and this mod's own frames are skipped, and at most five
                        // remaining callers are kept.
                        if (fqn.StartsWith("Unity.Netcode.") || fqn.StartsWith("PeldaRex.")) continue;
                        appelants.Add(fqn + " [" + m.DeclaringType.Assembly.GetName().Name + "]");
                        if (appelants.Count >= 5) break;
                    }
                }
                Plugin.Log.LogWarning($"Diagnostic réseau : « {nom} » détruit {duree.ToString("0.00")} s après sa création (le joueur peut recevoir la destruction avant la création). Détruit par : {(appelants.Count > 0 ? string.Join(" ← ", appelants.ToArray()) : "fin d'image (Destroy)")}.");
            }
            catch { }
        }
    }
}
