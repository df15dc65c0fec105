using System;
using System.Collections.Generic;
using HarmonyLib;
using Unity.Netcode;

namespace PeldaRex
{
    /// Une entrée NetworkPrefab sans modèle plante Mirage à chaque démarrage de partie : la boucle de spawn lit
    /// prefab.Prefab.gameObject sans vérifier (« NullReferenceException: Object reference not set to an instance
    /// of an object »). On retire ces entrées de la liste de prefabs de la config réseau du singleton, avant et
    /// après StartOfRound.Awake et StartOfRound.Start.
    internal static class NullNetworkPrefabFix
    {
        private static System.Reflection.FieldInfo _list;
        private static bool _detailed;

        internal static bool Apply(Harmony h)
        {
            // Private list inside NetworkPrefabs; the fix is skipped if it is missing.
            _list = AccessTools.Field(typeof(NetworkPrefabs), "m_Prefabs");
            var awake = AccessTools.Method(typeof(StartOfRound), "Awake");
            var start = AccessTools.Method(typeof(StartOfRound), "Start");
            if (_list == null || awake == null || start == null)
                return false;
            // Prefix en premier, postfix en dernier : la liste est propre avant et après les autres mods.
            var first = new HarmonyMethod(typeof(NullNetworkPrefabFix), nameof(Clean)) { priority = Priority.First };
            var last = new HarmonyMethod(typeof(NullNetworkPrefabFix), nameof(Clean)) { priority = Priority.Last };
            h.Patch(awake, prefix: first, postfix: last);
            h.Patch(start, prefix: first, postfix: last);
            return true;
        }

        private static void Clean()
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || nm.NetworkConfig == null || nm.NetworkConfig.Prefabs == null)
                    return;
                var prefabs = _list.GetValue(nm.NetworkConfig.Prefabs) as List<NetworkPrefab>;
                if (prefabs == null)
                    return;
                var detail = new List<string>();
                int removed = 0;
                // Walks backwards so RemoveAt never shifts an entry not yet checked.
                for (int i = prefabs.Count - 1; i >= 0; i--)
                {
                    var np = prefabs[i];
                    // Null entries and entries without a Prefab are both removed; only the latter
                    // are described.
                    if (np != null && np.Prefab != null)
                        continue;
                    // At most 10 entries are described per pass.
                    if (np != null && detail.Count < 10)
                    {
                        detail.Add(np.Override + " (source " + (np.SourcePrefabToOverride != null ? np.SourcePrefabToOverride.name : "aucune") +
                                   ", empreinte " + np.SourceHashToOverride + ", cible " +
                                   (np.OverridingTargetPrefab != null ? np.OverridingTargetPrefab.name : "aucune") + ")");
                    }
                    prefabs.RemoveAt(i);
                    removed++;
                }
                // A pass that finds nothing logs nothing, so the usual clean passes stay silent.
                if (removed == 0)
                    return;
                string msg = "Modèles réseau : " + removed + " entrée(s) sans modèle retirée(s) (Mirage planterait au démarrage de la partie)";
                // Later passes log only the count, even though the detail is built each time.
                if (!_detailed)
                {
                    // Une seule fois : la liste détaillée pour savoir quel mod pose ces entrées.
                    _detailed = true;
                    msg += " : " + string.Join(" ; ", detail.ToArray());
                }
                Plugin.Log.LogWarning(msg + ".");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Modèles réseau : vérification des entrées vides impossible (" + e.Message + ").");
            }
        }
    }
}
