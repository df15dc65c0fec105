/*
 * Checks mods' behaviour that only shows after startup: a delayed depth-of-field scan on the End
 * moon, First-Person View staying quiet when another mod hides the body on purpose, Creepy Doll
 * material assignment, Poltergeist wall sounds loaded at spawn, and Crooked Choir snapshots during
 * network shutdown. Each test builds the smallest objects needed, moves engine time through
 * EngineHost where timing matters, and checks state plus a line in the fixture's log. Static flags
 * and registries are reset in finally because every class in the "game" collection shares one game
 * process.
 */
using FirstPersonView;
using GameNetcodeStuff;
using LegaFusionCore.Registries;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.VFX;
using Xunit;
using Y4NGZCrookedChoir.AI;
using Y4NGZPoltergeist.AI;
using Y4NGZCompany.ShipSystems.Surveillance;
using Object = UnityEngine.Object;

namespace PeldaRex.Tests.Jobs
{
    // Third wave (w3g): more mods' fixes seen at work after the start.
    [Collection("game")]
    public class MoreModsTests
    {
        private readonly GameFixture _game;
        public MoreModsTests(GameFixture game) { _game = game; }

        [Fact]
        public void dofdiag()
        {
            var vol = new GameObject("EndMoonVolume").AddComponent<Volume>();
            vol.sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            var dof = ScriptableObject.CreateInstance<DepthOfField>();
            // farFocusStart is set and marked as overridden, so the scan reports 2.5 for it, and
            // the expected log line also names the scene, the object and the volume state.
            dof.farFocusStart.value = 2.5f;
            dof.farFocusStart.overrideState = true;
            vol.sharedProfile.components.Add(dof);
            Scene moon = default;
            try
            {
                // The End moon loads; its volumes are read again eight seconds later.
                moon = SceneManager.LoadScene("EndMoonDof", LoadSceneMode.Additive);
                // Running 8.5 s of engine time passes the eight-second rescan with half a second
                // to spare.
                EngineHost.RunFor(8.5f);
                Assert.Contains("scène « EndMoonDof (+8 s, tous les volumes) », objet « EndMoonVolume » (volume actif, global=True, effet actif) : farFocusStart=2.5", _game.Log);
            }
            finally
            {
                if (moon.IsValid()) SceneManager.UnloadSceneAsync(moon);
                Object.DestroyImmediate(dof);
                Object.DestroyImmediate(vol.sharedProfile);
                Object.DestroyImmediate(vol.gameObject);
            }
        }

        [Fact]
        public void fpvcctv()
        {
            var body = new GameObject("FirstPersonBody").AddComponent<FirstPersonBody>();
            try
            {
                // LethalCCTV hides the body while the player sits at the camera console.
                MonitorFocus.EnterFocus();
                // With the renderer off and a nonzero bodyDisabledSince, a warning would be due.
                // Resetting the value to 0 instead shows that the hidden body was accepted.
                body.bodyRendererEnabled = false;
                FirstPersonBody.bodyDisabledSince = 6f;
                body.WarnIfBodyRendererDisabled();
                Assert.Equal(0f, FirstPersonBody.bodyDisabledSince);
                Assert.Contains("First-Person View : corps caché par LethalCCTV au poste de caméras (voulu)", _game.Log);
            }
            finally
            {
                // ExitFocus and zeroing the static bodyDisabledSince keep the console state out of
                // other tests.
                MonitorFocus.ExitFocus();
                FirstPersonBody.bodyDisabledSince = 0f;
                Object.DestroyImmediate(body.gameObject);
            }
        }

        [Fact]
        public void corpscache()
        {
            var body = new GameObject("FirstPersonBody").AddComponent<FirstPersonBody>();
            var player = new GameObject("Player").AddComponent<PlayerControllerB>();
            PlayerControllerB previous = GameNetworkManager.Instance.localPlayerController;
            try
            {
                // LegaFusionCore hides the local player on purpose (carried by a Demogorgon).
                GameNetworkManager.Instance.localPlayerController = player;
                // The player is only found in Hidden because it is also made the local player.
                LFCVisibilityRegistry.Hidden.Add(player.gameObject);
                body.bodyRendererEnabled = false;
                FirstPersonBody.bodyDisabledSince = 6f;
                body.WarnIfBodyRendererDisabled();
                Assert.Equal(0f, FirstPersonBody.bodyDisabledSince);
                Assert.Contains("First-Person View : corps du joueur caché volontairement", _game.Log);
            }
            finally
            {
                // Hidden and the local player are both static, so Hidden is cleared and the
                // earlier local player is put back.
                LFCVisibilityRegistry.Hidden.Clear();
                GameNetworkManager.Instance.localPlayerController = previous;
                FirstPersonBody.bodyDisabledSince = 0f;
                Object.DestroyImmediate(player.gameObject);
                Object.DestroyImmediate(body.gameObject);
            }
        }

        [Fact]
        public void dollvfx()
        {
            var go = new GameObject("CreepyDoll");
            var vfx = go.AddComponent<VFXRenderer>();
            var mesh = go.AddComponent<MeshRenderer>();
            // A material with no shader is enough, since only whether it lands on each renderer is
            // checked.
            var mat = new Material((Shader)null);
            try
            {
                // The doll's visual repair: its VFX renderer is left alone (Unity refuses it);
                // any other renderer still gets it.
                Assert.Equal(0, Y4NGZCreepyDoll.Plugin.AssignMaterial(vfx, mat));
                Assert.Equal(1, Y4NGZCreepyDoll.Plugin.AssignMaterial(mesh, mat));
                Assert.Same(mat, mesh.sharedMaterial);
                Assert.Contains("Creepy Doll : l'effet visuel VFX « CreepyDoll » garde son matériau", _game.Log);
            }
            finally
            {
                Object.DestroyImmediate(mat);
                Object.DestroyImmediate(go);
            }
        }

        [Fact]
        public void pltsons()
        {
            var clip = AudioClip.Create("PoltergeistWall", 4410, 1, 44100, false);
            // The clip is marked Unloaded, so at spawn one sound counts as not yet loaded, which
            // gives the count of 1 in the log.
            clip.loadState = AudioDataLoadState.Unloaded;
            var ai = new GameObject("Poltergeist").AddComponent<PoltergeistAI>();
            ai.wallNoises = new[] { clip };
            ai.creatureSFX = ai.gameObject.AddComponent<AudioSource>();
            try
            {
                // The Poltergeist spawns: its wall noises are loaded before the first one plays,
                // so the first wall it goes through is heard at once.
                EngineHost.Frames(2);
                // The two frames above let the spawn-time loading run before the state is read.
                Assert.Equal(AudioDataLoadState.Loaded, clip.loadState);
                ai.PlayWallNoise();
                // isPlaying is true right away because the clip needed no further loading.
                Assert.True(ai.creatureSFX.isPlaying);
                Assert.Contains("Poltergeist (Y4NGZ) : à son apparition, 1 son(s) pas encore chargé(s)", _game.Log);
            }
            finally
            {
                Object.DestroyImmediate(ai.gameObject);
                Object.DestroyImmediate(clip);
            }
        }

        [Fact]
        public void choirshutdown()
        {
            var choir = new GameObject("ChoirMasked").AddComponent<ChoirMaskedIdentity>();
            choir.identity = 7;
            // The host's handler reads one int per snapshot (the identity) and collects it in
            // received.
            NetworkManager host = GameFixture.StartHost();
            var received = new System.Collections.Generic.List<int>();
            host.CustomMessagingManager.RegisterNamedMessageHandler("Y4NGZCrookedChoir.Snapshot", (sender, reader) =>
            {
                reader.ReadValueSafe(out int id);
                received.Add(id);
            });
            try
            {
                // The identity starts (it keeps the network manager); its snapshot arrives.
                EngineHost.Frame();
                // The frame above lets the identity start and keep its network manager before the
                // first send.
                choir.SendSnapshot();
                Assert.Equal(new[] { 7 }, received);
                // The host quits the game: the choir's snapshots come while the network shuts down
                // and after: none goes out.
                host.Shutdown();
                // Snapshots are sent right after Shutdown and again one frame later, and received
                // must still hold only the first 7.
                choir.SendSnapshot();
                EngineHost.Frame();
                choir.SendSnapshot();
                Assert.Equal(new[] { 7 }, received);
                Assert.Contains("Crooked Choir : liste pas envoyée, le réseau s'arrête (partie quittée)", _game.Log);
            }
            finally
            {
                // EndSession finishes tearing down the host before the choir object is destroyed.
                GameFixture.EndSession();
                Object.DestroyImmediate(choir.gameObject);
            }
        }
    }
}
