using System;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    // Lategame Upgrades : à l'atterrissage, l'hôte envoie au réseau les objets de tous les types de
    // contrat (bombe, pentagramme, nid, ordinateur, Scavenger…), et chaque ContractObject qui n'est
    // pas le contrat en cours sur cette lune se détruit juste après : les clients reçoivent un objet
    // détruit avant de l'avoir reçu. Chez l'hôte, un tel objet est détruit avant
    // NetworkObject.Spawn et n'atteint jamais le réseau. L'objet du contrat en cours apparaît comme
    // avant.
    internal static class LguContractSpawnFix
    {
        private static Type _contractObject;
        private static FieldInfo _objectType;   // ContractObject.contractType
        private static FieldInfo _instance;     // ContractManager.Instance (static)
        private static FieldInfo _currentType;  // ContractManager.contractType
        private static FieldInfo _currentLevel; // ContractManager.contractLevel
        private static int _skipped;

        internal static bool Apply(Harmony h)
        {
            _contractObject = TypeIndex.Find("MoreShipUpgrades.UpgradeComponents.Contracts.ContractObject");
            Type manager = TypeIndex.Find("MoreShipUpgrades.Managers.ContractManager");
            if (_contractObject == null || manager == null)
            {
                return false;
            }
            _objectType = AccessTools.Field(_contractObject, "contractType");
            _instance = AccessTools.Field(manager, "Instance");
            _currentType = AccessTools.Field(manager, "contractType");
            _currentLevel = AccessTools.Field(manager, "contractLevel");
            MethodInfo spawn = AccessTools.Method(typeof(NetworkObject), "Spawn", new[] { typeof(bool) });
            if (_objectType == null || _instance == null || _currentType == null || _currentLevel == null || spawn == null)
            {
                return false;
            }
            h.Patch(spawn, prefix: new HarmonyMethod(typeof(LguContractSpawnFix), nameof(SpawnPrefix)));
            return true;
        }

        // false = not spawned (the object is destroyed instead).
        private static bool SpawnPrefix(NetworkObject __instance)
        {
            try
            {
                if (!Plugin.IsHost)
                {
                    return true;
                }
                Component contract = __instance.gameObject.GetComponent(_contractObject);
                if (contract == null)
                {
                    return true;
                }
                object manager = _instance.GetValue(null);
                string wanted = manager != null ? (string)_currentType.GetValue(manager) : null;
                string level = manager != null ? (string)_currentLevel.GetValue(manager) : null;
                string kind = (string)_objectType.GetValue(contract);
                StartOfRound sor = StartOfRound.Instance;
                string here = sor != null && sor.currentLevel != null ? sor.currentLevel.PlanetName : null;
                // Same test as the object's own: the contract in progress is of this kind and on
                // this moon.
                if (!string.IsNullOrEmpty(wanted) && wanted == kind && level == here)
                {
                    return true;
                }
                _skipped++;
                if (_skipped <= 5)
                {
                    Plugin.Log.LogInfo("Lategame Upgrades : objet de contrat « " + __instance.gameObject.name + " » (" + kind + ") pas envoyé au réseau, ce contrat n'est pas en cours sur cette lune" + (_skipped == 5 ? " (suivants sans message)." : "."));
                }
                UnityEngine.Object.Destroy(__instance.gameObject);
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Lategame Upgrades (objets de contrat) : " + e.Message + " ; objet envoyé comme avant.");
                return true;
            }
        }
    }
}
