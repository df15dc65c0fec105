using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    // Certains mods font apparaître des objets réseau dont ils n'enregistrent jamais le modèle auprès
    // du NetworkManager : l'hôte les crée, mais un joueur qui rejoint ne peut pas. Une fois le
    // gestionnaire réseau du jeu démarré au menu (tous les mods chargés, pas encore de partie), ces
    // modèles sont enregistrés de la même façon dans chaque jeu, pour que leurs numéros concordent
    // partout.
    internal static class MissingPrefabsFix
    {
        // Component type carried by each forgotten prefab, with the mod's name for the log.
        private static readonly string[][] Forgotten =
        {
            new[] { "NeedyCats.CatFoodProp", "NeedyCats" },
            new[] { "Y4NGZCompany.Items.Flamethrower.FlamethrowerItem", "Y4NGZ" },
        };

        internal static bool Apply(Harmony h)
        {
            // The mods may load after this plugin, so their types are looked up in the postfix.
            MethodInfo start = AccessTools.Method(typeof(GameNetworkManager), "Start");
            if (start == null)
            {
                return false;
            }
            h.Patch(start, postfix: new HarmonyMethod(typeof(MissingPrefabsFix), nameof(RegisterForgotten)));
            return true;
        }

        private static void RegisterForgotten()
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || nm.NetworkConfig == null || nm.NetworkConfig.Prefabs == null) return;
                // Prefabs can only be added before a session starts.
                if (nm.IsListening) return;
                var known = new HashSet<GameObject>();
                foreach (NetworkPrefab np in nm.NetworkConfig.Prefabs.Prefabs)
                {
                    if (np != null && np.Prefab != null) known.Add(np.Prefab);
                }
                foreach (string[] entry in Forgotten)
                {
                    Type t = TypeIndex.Find(entry[0]);
                    if (t == null) continue;
                    foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(t))
                    {
                        GameObject prefab = ((Component)o).transform.root.gameObject;
                        // Objects in a loaded scene are instances, not prefabs.
                        if (prefab.scene.IsValid() || prefab.GetComponent<NetworkObject>() == null) continue;
                        if (!known.Add(prefab)) continue;
                        nm.AddNetworkPrefab(prefab);
                        Plugin.Log.LogInfo("Modèle réseau « " + prefab.name + " » (" + entry[1] + ") enregistré : son mod l'oubliait, un joueur qui rejoint peut maintenant le voir.");
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Modèles réseau oubliés (NeedyCats, Y4NGZ) : " + e.Message);
            }
        }
    }
}
