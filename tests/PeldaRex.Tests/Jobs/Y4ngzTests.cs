using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;
using Y4NGZCompany.Core.Networking;
using Y4NGZCompany.Facility.Interior.Placement;
using Y4NGZCompany.Facility.Lockdown;
using Object = UnityEngine.Object;

namespace PeldaRex.Tests.Jobs
{
    // Y4NGZ Core / LethalCCTV: each fix seen at work on what the mod does after the start.
    [Collection("game")]
    public class Y4ngzTests
    {
        private readonly GameFixture _game;
        public Y4ngzTests(GameFixture game) { _game = game; }

        [Fact]
        public void y4check()
        {
            var slow = new GameObject("ModCheck (slow)").AddComponent<ModCheckHandshake>();
            var lost = new GameObject("ModCheck (lost)").AddComponent<ModCheckHandshake>();
            try
            {
                // Two joins: the host's list reaches the slow one after 30 s, never the other one.
                slow.BeginCheck();
                lost.BeginCheck();
                EngineHost.RunFor(30f);
                slow.ReceiveHostManifest(new[] { "LethalCCTV" });
                EngineHost.RunFor(60f);
                Assert.False(slow.mismatchShown);
                Assert.False(lost.mismatchShown);
                // The setting's 120 s (default) still ends the wait.
                EngineHost.RunFor(31f);
                Assert.False(slow.mismatchShown);
                Assert.True(lost.mismatchShown);
            }
            finally
            {
                Object.DestroyImmediate(slow.gameObject);
                Object.DestroyImmediate(lost.gameObject);
            }
        }

        [Fact]
        public void cctvscan()
        {
            string pack = Path.Combine(Paths.PluginPath, "Y4ngzTestPack");
            Directory.CreateDirectory(pack);
            File.WriteAllText(Path.Combine(pack, "rooms.placement.json"), "{}");
            try
            {
                // Past any earlier answer kept in memory.
                EngineHost.RunFor(30.5f);
                int before = PlacementPackCatalog.Searches;
                // Three rooms at landing: one search of the plugins folder.
                string[] first = PlacementPackCatalog.FindPackFiles();
                first[0] = "changed by a caller";
                string[] second = PlacementPackCatalog.FindPackFiles();
                string[] third = PlacementPackCatalog.FindPackFiles();
                Assert.Equal(1, PlacementPackCatalog.Searches - before);
                Assert.EndsWith("rooms.placement.json", second[0]);
                Assert.Equal(second, third);
                Assert.Contains("liste des packs de placement reprise de la mémoire", _game.Log);
                // 30 s later the folder is searched again.
                EngineHost.RunFor(30.5f);
                PlacementPackCatalog.FindPackFiles();
                Assert.Equal(2, PlacementPackCatalog.Searches - before);
            }
            finally
            {
                Directory.Delete(pack, true);
            }
        }

        [Fact]
        public void cctvgate()
        {
            // The main entrance: a 2 x 3 m door, and first under it a small hidden piece 60 cm in front.
            var door = new GameObject("EntranceTeleportA");
            var hidden = new GameObject("DoorTrim");
            var leaf = new GameObject("DoorLeaf");
            var small = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(0.5f, 0.4f, 0.1f)) };
            var full = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(2f, 3f, 0.2f)) };
            GameObject gate = null;
            try
            {
                door.transform.position = new Vector3(10f, 0f, 5f);
                hidden.transform.SetParent(door.transform, false);
                hidden.transform.localPosition = new Vector3(0f, 1.5f, 0.6f);
                hidden.AddComponent<MeshFilter>().sharedMesh = small;
                hidden.AddComponent<MeshRenderer>();
                hidden.SetActive(false);
                leaf.transform.SetParent(door.transform, false);
                leaf.transform.localPosition = new Vector3(0f, 1.5f, 0f);
                leaf.AddComponent<MeshFilter>().sharedMesh = full;
                leaf.AddComponent<MeshRenderer>();

                // Lockdown: the gate stands against the door, at the door's size.
                gate = LockdownGateSpawner.PlaceGate(door.transform);
                Assert.Equal(0f, Vector3.Distance(new Vector3(10f, 1.5f, 5f), gate.transform.position), 3);
                Assert.Equal(2f, gate.transform.localScale.x, 3);
                Assert.Equal(3f, gate.transform.localScale.y, 3);
                Assert.Contains("grille du confinement mesurée sur les parties visibles", _game.Log);
            }
            finally
            {
                if (gate != null) Object.DestroyImmediate(gate);
                Object.DestroyImmediate(door);
                Object.DestroyImmediate(small);
                Object.DestroyImmediate(full);
            }
        }
    }
}
