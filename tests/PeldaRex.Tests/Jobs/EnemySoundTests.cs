/*
 * Checks that the game's enemy, particle and network-spawn code behaves as expected while the
 * shared game fixture is running. It covers a Butler whose sweeping source has no clip, an object
 * despawned right after it spawns, a sub-emitter set to disable itself, and an enemy spawned above
 * the floor. Each test builds its objects and drives one game method. It then checks either the
 * warnings captured by GameFixture.Messages or the text added to the fixture's Log. Every test
 * destroys what it made in finally, and tests that start a host always end the session there, so
 * later tests in the "game" collection start clean.
 */
using System.Collections.Generic;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Object = UnityEngine.Object;

namespace PeldaRex.Tests.Jobs
{
    // Third-wave jobs on enemies, their sounds and a few spawn paths (Lot24, Lot19).
    [Collection("game")]
    public class EnemySoundTests
    {
        /// <summary>
        /// Shared by every class in the "game" collection, so its Log grows across tests and
        /// assertions search it with Contains.
        /// </summary>
        private readonly GameFixture _game;
        public EnemySoundTests(GameFixture game) { _game = game; }

        [Fact]
        public void butlerbalai()
        {
            var butler = new GameObject("Butler").AddComponent<ButlerEnemyAI>();
            try
            {
                // The game's Butler prefab: the sweeping source has no clip.
                butler.sweepingAudio = new GameObject("SweepingSFX").AddComponent<AudioSource>();
                butler.sweepingAudio.transform.SetParent(butler.transform);
                // Messages captures only the warnings logged while the delegate runs, so earlier
                // output from other tests cannot affect this check.
                var seen = GameFixture.Messages(LogType.Warning, () => butler.SetSweepingAnimClientRpc(true));
                // With no clip on the source, the call must raise no audio-filter warning; the job
                // instead writes its own line naming the source.
                Assert.DoesNotContain(seen, m => m.Contains("Only custom filters"));
                Assert.Contains("Butler : sa source « SweepingSFX » n'a pas de son", _game.Log);
            }
            finally { Object.DestroyImmediate(butler.gameObject); }
        }
            [Fact]
        public void despawnrapide()
        {
            GameObject go = null;
            try
            {
                // Spawn and Despawn need a running host, so StartHost must succeed; EndSession in
                // finally shuts it down even when an assertion throws.
                Assert.True(NetworkManager.Singleton.StartHost());
                // A mod spawns an object and despawns it at once.
                go = new GameObject("PeldaRex.Tests.Ephemere");
                var obj = go.AddComponent<NetworkObject>();
                obj.Spawn();
                // Despawn(true) destroys the object, so go may already be destroyed in finally;
                // Unity's overloaded != then reports null and DestroyImmediate is skipped.
                obj.Despawn(true);
                Assert.Contains("Diagnostic réseau : « PeldaRex.Tests.Ephemere » détruit", _game.Log);
            }
            finally
            {
                GameFixture.EndSession();
                if (go != null) Object.DestroyImmediate(go);
            }
        }
            [Fact]
        public void sousemetteurs()
        {
            // The StartOfRound exists only so OnShipLandedMiscEvents can be called on it.
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            var parent = new GameObject("Explosion").AddComponent<ParticleSystem>();
            var child = new GameObject("Etincelles").AddComponent<ParticleSystem>();
            try
            {
                // A mod's effect: its sub-emitter disables itself when done.
                var main = child.main;
                // The main module is a handle onto the particle system, so setting stopAction
                // through the local changes the child itself.
                main.stopAction = ParticleSystemStopAction.Disable;
                var sub = parent.subEmitters;
                sub.enabled = true;
                sub.AddSubEmitter(child, ParticleSystemSubEmitterType.Birth, ParticleSystemSubEmitterProperties.InheritNothing);
                // Landing must come before Play: the job resets the child's Disable stop action to
                // None on landing, which is why Play then logs no warning.
                round.OnShipLandedMiscEvents();
                Assert.Empty(GameFixture.Messages(LogType.Warning, () => parent.Play()));
                Assert.Equal(ParticleSystemStopAction.None, child.main.stopAction);
            }
            finally
            {
                Object.DestroyImmediate(parent.gameObject);
                Object.DestroyImmediate(child.gameObject);
                Object.DestroyImmediate(round.gameObject);
            }
        }
            [Fact]
        public void spawnsol()
        {
            var prefab = new GameObject("PeldaRex.Tests.Rampant");
            prefab.AddComponent<NavMeshAgent>();
            // A prefab, so SpawnEnemyGameObject makes an instance of it through the enemy type.
            EngineHost.MakePrefab(prefab);
            var type = ScriptableObject.CreateInstance<EnemyType>();
            type.enemyName = "Rampant";
            type.enemyPrefab = prefab;
            // The zero height gives a flat 20 m by 20 m floor at y 0; the spawn point (2, 4, 2)
            // lies inside it, 4 m up.
            var floor = NavMeshHost.AddArea(new Bounds(Vector3.zero, new Vector3(20f, 0f, 20f)));
            GameObject rm = null;
            try
            {
                Assert.True(NetworkManager.Singleton.StartHost());
                rm = new GameObject("RoundManager");
                rm.AddComponent<NetworkObject>().Spawn();
                // A mod spawns the enemy 4 m above the floor.
                var seen = GameFixture.Messages(LogType.Warning, () => rm.AddComponent<RoundManager>().SpawnEnemyGameObject(new Vector3(2f, 4f, 2f), 0f, -1, type));
                Assert.Empty(seen);
                var agent = Object.FindObjectOfType<NavMeshAgent>();
                // The agent counts as on the navmesh only if the spawn moved it down to the floor
                // from 4 m up.
                Assert.True(agent.isOnNavMesh);
                // The spawned enemy is not tracked by finally, so it is destroyed here while it
                // can still be found.
                Object.DestroyImmediate(agent.gameObject);
            }
            finally
            {
                // The session ends before the floor and prefab are removed, so nothing spawned is
                // left pointing at them.
                GameFixture.EndSession();
                NavMeshHost.RemoveArea(floor);
                if (rm != null) Object.DestroyImmediate(rm);
                Object.DestroyImmediate(prefab);
                Object.DestroyImmediate(type);
            }
        }
    }
}
