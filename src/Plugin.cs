using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // Correctifs réseau et diagnostics :
    //   1. Objets réseau imbriqués dans les modèles d'objets (retirés ou
    //      gardés avec leur synchro de parent coupée).
    //   2. Diagnostic de fin de manche : objets jamais apparus sur le réseau.
    //   3. Diagnostic : modèles « PCMonitor » non lisibles.
    //   4. Objets du vaisseau rangés chez un client sans erreur de parent.
    //   5. Scrap rangé sous un parent sans NetworkObject au démarrage.
    [BepInPlugin("dev.quareria.fixes", "Quareria : correctifs", "1.0.17")]
    public class Plugin : BaseUnityPlugin
    {
        // Réseau : nettoyage des objets réseau imbriqués dans un prefab.
        private static ConfigEntry<bool> _fixNestedNetworkObjects;
        // Diagnostic : liste en fin de manche les objets jamais apparus sur
        // le réseau — chemin, type, position.
        private static ConfigEntry<bool> _fixDespawnDiag;
        // Diagnostic : signale les modèles « PCMonitor » non lisibles,
        // ignorés par le calcul de navigation.
        private static ConfigEntry<bool> _fixPcMonitorDiag;
        // Objets du vaisseau rangés chez un client : la synchro automatique
        // de parent est coupée pendant la réception, puis rétablie.
        private static ConfigEntry<bool> _fixShipItemsParent;
        // Scrap rangé au démarrage sous un parent sans NetworkObject : la
        // synchro de parent est coupée le temps du rangement.
        private static ConfigEntry<bool> _fixScrapParenting;

        internal static new ManualLogSource Log;
        private Harmony _h;

        // Vrai pour l'hôte niveau jeu, dans le menu ou en partie : en solo
        // IsServer et IsClient valent tous deux vrai.
        internal static bool IsHost
        {
            get
            {
                // With no NetworkManager yet, this is false, so callers treat that state as "not
                // host".
                var nm = Unity.Netcode.NetworkManager.Singleton;
                return nm != null && nm.IsServer && nm.IsClient;
            }
        }

        void Awake()
        {
            // Assigned first: every Apply method and every patch logs through Plugin.Log.
            Log = Logger;
            _fixNestedNetworkObjects = Config.Bind("Fixes", "NestedNetworkObjects", true,
                "Retire des modèles réseau les objets réseau imbriqués sans script réseau (ou avec " +
                "seulement des déclencheurs), et le refait juste avant l'apparition d'un objet ; " +
                "ceux qui portent un script réseau sont gardés, synchro automatique de parent coupée. " +
                "Redémarrage requis.");
            _fixDespawnDiag = Config.Bind("Fixes", "DespawnDiagnostic", true,
                "Liste en fin de manche (hôte) les objets jamais apparus sur le réseau : chemin, " +
                "type, position, sac éventuel.");
            _fixPcMonitorDiag = Config.Bind("Fixes", "PcMonitorGeometryDiagnostic", true,
                "Signale, à la fin de la génération d'un niveau, les modèles « PCMonitor » non " +
                "lisibles (ignorés par le calcul de navigation ; sans effet pratique).");
            _fixShipItemsParent = Config.Bind("Fixes", "ShipCopiedModsParented", true,
                "Chez un client, coupe la synchro automatique de parent des objets pendant la " +
                "réception des éléments du vaisseau, puis la rétablit (plus d'erreur « reparent »).");
            _fixScrapParenting = Config.Bind("Fixes", "ScrapRoomAnchorFallback", true,
                "Range le scrap sous un parent sans NetworkObject au démarrage en coupant la " +
                "synchro de parent le temps du rangement.");
            // Client seul, jamais chez l'hôte en solo.
            if (_fixShipItemsParent.Value && !IsHost)
                _fixShipItemsParent.Value = ShipItemsParentFix.Apply(new Harmony("dev.quareria.fixes.shipparent"));
            if (_fixScrapParenting.Value && !IsHost)
                _fixScrapParenting.Value = ScrapParentFix.Apply(new Harmony("dev.quareria.fixes.scrapparent"));

            // The instance is kept in a field so the Harmony object that owns the main patches
            // stays referenced by the plugin.
            var h = new Harmony("dev.quareria.fixes");
            _h = h;
            // L'entrée config est ramenée à l'état réel du patch.
            if (_fixNestedNetworkObjects.Value)
                _fixNestedNetworkObjects.Value = NestedNetworkObjectFix.Apply(h);
            // Both diagnostics share this Harmony instance with the nested-object fix but are
            // applied independently; one failing leaves the others on.
            if (_fixDespawnDiag.Value)
                _fixDespawnDiag.Value = NestedNetworkObjectFix.ApplyUnspawnedDiag(h);
            if (_fixPcMonitorDiag.Value)
                _fixPcMonitorDiag.Value = NestedNetworkObjectFix.ApplyPcMonitorDiag(h);
            // Logged after every Apply call, so each flag shows whether its patch actually went
            // in, not just the configured value.
            Log.LogInfo("Correctifs actifs : nestedNetworkObjects=" + _fixNestedNetworkObjects.Value +
                        ", despawnDiag=" + _fixDespawnDiag.Value +
                        ", pcMonitorDiag=" + _fixPcMonitorDiag.Value +
                        ", shipItemsParent=" + _fixShipItemsParent.Value +
                        ", scrapParenting=" + _fixScrapParenting.Value);
        }
    }
}
