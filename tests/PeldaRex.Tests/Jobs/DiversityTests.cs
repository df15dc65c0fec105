using System.Collections.Generic;
using System.Linq;
using DiversityRemastered;
using DiversityRemastered.Misc;
using DiversityRemastered.Monsters;
using DiversityRemastered.Player;
using Emblem;
using GameNetcodeStuff;
using GoodItemScan;
using HarmonyLib;
using StrangerThings.Managers;
using StrangerThings.Patches;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PeldaRex.Tests.Jobs
{
    // Stranger Things / LegaFusionCore, GoodItemScan, Diversity and Emblem: each fix seen at work
    // on what the mod does after the start.
    [Collection("game")]
    public class DiversityTests
    {
        private readonly GameFixture _game;
        public DiversityTests(GameFixture game) { _game = game; }

        // A private Unity message (Update), run as the engine runs it; its exception goes through.
        private static void RunUpdate(object component)
        {
            try
            {
                AccessTools.Method(component.GetType(), "Update").Invoke(component, null);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        private static int Count(string name) => Object.FindObjectsOfType<Transform>().Count(t => t.name == name);

        [Fact]
        public void upsidedown()
        {
            string[] names = { "UpsideDownItem (LegaFusionCore)", "UpsideDownMirror (StrangerThings)", "UpsideDownCreature (StrangerThings)", "UpsideDownPortal (StrangerThings)" };
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            var manager = new GameObject("RoundManager").AddComponent<RoundManager>();
            manager.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
            round.inShipPhase = false;
            try
            {
                // A round without Demogorgon nor Henry: the scrap comes without the Upside Down,
                // and its creature does not spawn.
                NetworkManager.Singleton.StartHost();
                manager.SpawnScrapInLevel();
                EnemyAIPatch.SpawnUpsideDownEnemy(Vector3.zero);
                Assert.Equal(new[] { 0, 0, 0 }, names.Take(3).Select(Count));

                // A Demogorgon opens the portals on the host: items and mirror copies come once,
                // then the creature may spawn.
                MapObjectsManager.SpawnPortalsForServer();
                MapObjectsManager.SpawnPortalsForServer();
                EnemyAIPatch.SpawnUpsideDownEnemy(Vector3.zero);
                Assert.Equal(new[] { 1, 1, 1, 2 }, names.Select(Count));
                Assert.Contains("Portails ouverts par un Démogorgon ou Henry Creel", _game.Log);
            }
            finally
            {
                foreach (Transform t in Object.FindObjectsOfType<Transform>().Where(t => names.Contains(t.name)))
                {
                    Object.DestroyImmediate(t.gameObject);
                }
                Object.DestroyImmediate(manager.currentLevel);
                Object.DestroyImmediate(manager.gameObject);
                Object.DestroyImmediate(round.gameObject);
                NetworkManager.Singleton.Shutdown();
                EngineHost.Frame();
            }
        }

        [Fact]
        public void scan()
        {
            var node = new GameObject("Scrap").AddComponent<ScanNodeProperties>();
            var box = node.gameObject.AddComponent<BoxCollider>();
            try
            {
                Assert.True(ScanValidator.IsScanNodeValid(node));
                // The item went to the other dimension: its scan node's collider is off.
                box.enabled = false;
                Assert.False(ScanValidator.IsScanNodeValid(node));
            }
            finally
            {
                Object.DestroyImmediate(node.gameObject);
            }
        }

        [Fact]
        public void bracken()
        {
            var lamp = new GameObject("Light").AddComponent<Animator>();
            var manager = new GameObject("RoundManager").AddComponent<RoundManager>();
            manager.allPoweredLightsAnimators.Add(lamp);
            var revamp = new GameObject("Flowerman").AddComponent<BrakenRevamp>();
            List<Animator> before = DiversityManager.brackenLights;
            try
            {
                // A new level: the Bracken gets the game's lights (Diversity's own list stays empty).
                manager.FinishGeneratingNewLevelClientRpc();
                Assert.Same(manager.allPoweredLightsAnimators, DiversityManager.brackenLights);
                revamp.CheckLights();
                Assert.True(lamp.GetBool("Flicker"));

                // No list at all: repaired from the round's lights before the check...
                lamp.ResetTrigger("Flicker");
                DiversityManager.brackenLights = null;
                revamp.CheckLights();
                Assert.True(lamp.GetBool("Flicker"));
                Assert.Contains("Bracken (Diversity) : liste des lumières réparée (1 lumières)", _game.Log);
                // ...and with no round to take them from, the check waits instead of failing.
                Object.DestroyImmediate(manager.gameObject);
                DiversityManager.brackenLights = null;
                revamp.CheckLights();
            }
            finally
            {
                DiversityManager.brackenLights = before;
                Object.DestroyImmediate(revamp.gameObject);
                if (manager != null) Object.DestroyImmediate(manager.gameObject);
                Object.DestroyImmediate(lamp.gameObject);
            }
        }

        [Fact]
        public void flashlight()
        {
            var player = new GameObject("Player").AddComponent<PlayerControllerB>();
            var revamp = player.gameObject.AddComponent<PlayerRevamp>();
            var shovel = new GameObject("Shovel").AddComponent<GrabbableObject>();
            var lamp = new GameObject("Flashlight").AddComponent<FlashlightItem>();
            lamp.isBeingUsed = true;
            try
            {
                // Mid-switch: this side already holds the shovel, the server side still the lit
                // flashlight.
                player.currentlyHeldObject = shovel;
                player.currentlyHeldObjectServer = lamp;
                RunUpdate(revamp);
                Assert.True(revamp.flashlightOn);
            }
            finally
            {
                Object.DestroyImmediate(player.gameObject);
                Object.DestroyImmediate(shovel.gameObject);
                Object.DestroyImmediate(lamp.gameObject);
            }
        }

        [Fact]
        public void tips()
        {
            Random.State saved = Random.state;
            try
            {
                var shown = new HashSet<string>();
                for (int launch = 0; launch < 8; launch++)
                {
                    // Every launch starts the engine's generator from the same state.
                    Random.InitState(0);
                    shown.Add(LoadingText.GetRandomLoadingText());
                    // The game's own next draw is the one it would have been without the tip.
                    float next = Random.value;
                    Random.InitState(0);
                    Assert.Equal(Random.value, next);
                }
                Assert.True(shown.Count > 1, string.Join(" | ", shown));
            }
            finally
            {
                Random.state = saved;
            }
        }

        [Fact]
        public void floppyjoin()
        {
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            var reader = new GameObject("FloppyReader").AddComponent<FloppyReader>();
            reader.mesh = reader.gameObject.AddComponent<MeshRenderer>();
            reader.mesh.enabled = false;
            var local = new GameObject("Player").AddComponent<PlayerControllerB>();
            local.transform.position = new Vector3(100f, 0f, 0f);
            try
            {
                // Joining: no local player yet; the reader waits and its model stays shown.
                RunUpdate(reader);
                Assert.True(reader.mesh.enabled);
                Assert.Contains("Diversity : le lecteur de disquettes attend que le joueur soit relié", _game.Log);
                // Joined: the reader's own Update runs again (model hidden when far away).
                round.localPlayerController = local;
                RunUpdate(reader);
                Assert.False(reader.mesh.enabled);
            }
            finally
            {
                Object.DestroyImmediate(local.gameObject);
                Object.DestroyImmediate(reader.gameObject);
                Object.DestroyImmediate(round.gameObject);
            }
        }

        [Fact]
        public void walker()
        {
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            var near = new GameObject("Player 0").AddComponent<PlayerControllerB>();
            var far = new GameObject("Player 1").AddComponent<PlayerControllerB>();
            near.isPlayerControlled = far.isPlayerControlled = true;
            // The second player reconnected: slot 1, network client id 5.
            far.playerClientId = 1;
            far.actualClientId = 5;
            far.transform.position = new Vector3(50f, 0f, 0f);
            round.allPlayerScripts = new[] { near, far };
            var walker = new GameObject("Walker").AddComponent<LongBoiAI>();
            try
            {
                walker.Teleport();
                Assert.Same(far, walker.targetPlayer);
            }
            finally
            {
                Object.DestroyImmediate(walker.gameObject);
                Object.DestroyImmediate(near.gameObject);
                Object.DestroyImmediate(far.gameObject);
                Object.DestroyImmediate(round.gameObject);
            }
        }
    }
}
