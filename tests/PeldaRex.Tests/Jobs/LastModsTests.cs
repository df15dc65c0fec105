using System.Collections.Generic;
using ButteryFixes.Utility;
using HarmonyLib;
using MoreShipUpgrades.Misc;
using NeedyCats;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Object = UnityEngine.Object;

namespace PeldaRex.Tests
{
    // Jobs on NeedyCats, TwoRadarMaps, LethalLib, WaterGunLib and Lategame Upgrades (with Buttery
    // Fixes).
    [Collection("game")]
    public class LastModsTests
    {
        private readonly GameFixture _game;
        public LastModsTests(GameFixture game) { _game = game; }

        // A cat at (500, 0, 500), far from any navmesh, its agent off.
        private static NeedyCatProp Cat()
        {
            var cat = new GameObject("NeedyCat").AddComponent<NeedyCatProp>();
            cat.transform.position = new Vector3(500f, 0f, 500f);
            cat.agent = cat.gameObject.AddComponent<NavMeshAgent>();
            cat.agent.enabled = false;
            return cat;
        }

        // The cat's agent stays off where there is no navmesh (before: "Failed to create agent"
        // every frame) and is turned on once there is navmesh under it.
        [Fact]
        public void chatmarcheur()
        {
            NeedyCatProp cat = Cat();
            NavMeshHost.Area floor = null;
            try
            {
                Assert.Empty(GameFixture.Messages(LogType.Warning, cat.Update));
                Assert.False(cat.agent.enabled);
                floor = NavMeshHost.AddArea(new Bounds(cat.transform.position, new Vector3(4f, 0.1f, 4f)));
                Assert.Empty(GameFixture.Messages(LogType.Warning, cat.Update));
                Assert.True(cat.agent.enabled);
            }
            finally
            {
                if (floor != null) NavMeshHost.RemoveArea(floor);
                Object.DestroyImmediate(cat.gameObject);
            }
        }

        // A cat far from the navmesh asks for no path (before: "SetDestination can only be called
        // on an active agent..." error).
        [Fact]
        public void needycats()
        {
            NeedyCatProp cat = Cat();
            try
            {
                cat.agent.enabled = true;
                Assert.Empty(GameFixture.Messages(LogType.Error, () => cat.SetDestinationToPosition(Vector3.zero)));
                Assert.Contains("« NeedyCat » est posé loin", _game.Log);
            }
            finally
            {
                Object.DestroyImmediate(cat.gameObject);
            }
        }

        // TwoRadarMaps adds its screen when the terminal starts, after the terminal's NetworkObject
        // listed its behaviours: the screen is put last in that list (before: left out, its RPCs
        // went to behaviour 0) and, without glass, marked on.
        [Fact]
        public void terminalradar()
        {
            var go = new GameObject("Terminal");
            try
            {
                NetworkObject no = go.AddComponent<NetworkObject>();
                Terminal terminal = go.AddComponent<Terminal>();
                Assert.Single(no.ChildNetworkBehaviours);
                EngineHost.Frame();
                var screen = go.GetComponent<ManualCameraRenderer>();
                Assert.Equal(new NetworkBehaviour[] { terminal, screen }, no.ChildNetworkBehaviours);
                Assert.True(Traverse.Create(screen).Field<bool>("isScreenOn").Value);
            }
            finally
            {
                Object.DestroyImmediate(go);
            }
        }

        // The Soul Devourer's prefab, registered with LethalLib while it carried an older type of
        // the same name, carries the registered type from the start; a stale type LethalLib does
        // not know, left on a moon's list, is reported when the round starts.
        [Fact]
        public void enemyprefabtype()
        {
            EnemyType registered = SoulDev.Plugin.SoulDevourerType;
            Assert.Same(registered, registered.enemyPrefab.GetComponent<EnemyAI>().enemyType);
            StartOfRound previous = StartOfRound.Instance;
            var fresh = ScriptableObject.CreateInstance<EnemyType>();
            var stale = ScriptableObject.CreateInstance<EnemyType>();
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            var prefab = new GameObject("BetePrefab");
            var go = new GameObject("StartOfRound");
            try
            {
                fresh.name = stale.name = "BeteType";
                fresh.enemyName = "Bête";
                stale.enemyName = "Bête (ancienne)";
                fresh.enemyPrefab = EngineHost.MakePrefab(prefab);
                prefab.AddComponent<EnemyAI>().enemyType = stale;
                level.PlanetName = "Test-Bete";
                level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = fresh });
                go.AddComponent<StartOfRound>().levels = new[] { level };
                EngineHost.Frame();
                Assert.Contains("sur Test-Bete, la fiche « BeteType » (« Bête ») a un modèle qui porte", _game.Log);
            }
            finally
            {
                Object.DestroyImmediate(go);
                Object.DestroyImmediate(prefab);
                Object.DestroyImmediate(level);
                Object.DestroyImmediate(fresh);
                Object.DestroyImmediate(stale);
                StartOfRound.Instance = previous;
            }
        }

        // A monster sample priced by Lategame Upgrades is added to Buttery Fixes' scrap tracker.
        [Fact]
        public void lguscrap()
        {
            var go = new GameObject("MonsterSample");
            try
            {
                var item = go.AddComponent<GrabbableObject>();
                go.AddComponent<ScrapValueSyncer>().SetScrapValue(80);
                Assert.Contains(item, ScrapTracker.Tracked);
            }
            finally
            {
                ScrapTracker.Tracked.Clear();
                Object.DestroyImmediate(go);
            }
        }

        // Loot priced by WaterGunLib's furniture is added to Buttery Fixes' scrap tracker.
        [Fact]
        public void watergunscrap()
        {
            NetworkManager.Singleton.StartHost();
            EngineHost.Frame();
            var go = new GameObject("HotelLoot");
            try
            {
                go.AddComponent<NetworkObject>();
                var item = go.AddComponent<GrabbableObject>();
                var spawner = go.AddComponent<WaterGunLib.ItemSpawner>();
                item.NetworkObject.Spawn();
                spawner.SetItemPriceRpc(new NetworkBehaviourReference(item), 55);
                Assert.Contains(item, ScrapTracker.Tracked);
            }
            finally
            {
                ScrapTracker.Tracked.Clear();
                Object.DestroyImmediate(go);
                NetworkManager.Singleton.Shutdown();
                EngineHost.Frame();
            }
        }
    }
}
