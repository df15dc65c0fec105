/*
 * Checks the game's ship devices, props and sounds by building small scenes in code and asserting
 * what the game's components then do to them. Every root object goes through New, which records it
 * in _created so that each test's finally block can remove it with DestroyCreated; child objects
 * are removed along with their root. A test that replaces a singleton such as
 * RoundManager.Instance, StartOfRound.Instance or HUDManager.Instance keeps the previous value and
 * puts it back in finally, so the next test in the shared "game" collection finds it unchanged.
 * Tests that watch Unity's log subscribe to Application.logMessageReceived and always unsubscribe
 * in a finally.
 */
using System.Collections.Generic;
using System.Linq;
using MotionTracker.Patches;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace PeldaRex.Tests
{
    // Jobs on the ship's devices, props and sounds (Motion Tracker radar, control tips, synced
    // props, items stored in furniture, DunGen bounds, outside nodes, Butler, ambience, scan nodes,
    // reverb zones, enemy state sounds).
    [Collection("game")]
    public class ShipTests
    {
        private readonly GameFixture _game;
        /// <summary>
        /// Holds only root objects, because a child is destroyed together with its root; assets and
        /// clips are destroyed separately by each test.
        /// </summary>
        private readonly List<Object> _created = new List<Object>();
        public ShipTests(GameFixture game) { _game = game; }

        /// <summary>
        /// With a parent the object becomes a child and keeps its local position
        /// (worldPositionStays false); without one it is a root and is tracked for cleanup.
        /// </summary>
        private GameObject New(string name, Transform parent = null)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            else _created.Add(go);
            return go;
        }

        private void DestroyCreated()
        {
            // Unity's overloaded == treats an already destroyed object as null, so objects a test
            // destroyed itself, such as the stale node in noeudsdehors, are skipped instead of
            // being destroyed twice.
            foreach (Object o in _created) if (o != null) Object.DestroyImmediate(o);
            _created.Clear();
        }

        // A battery in, the tracker on: no continuous scan (it would have beeped at the pitch of
        // a close contact); the pulse screen shows the moving enemy on the disc and its distance.
        [Fact]
        public void pulseradar()
        {
            // Kept so that finally can put back the RoundManager that was current before this test
            // replaced it.
            RoundManager previous = RoundManager.Instance;
            try
            {
                var tracker = New("MotionTracker").AddComponent<MotionTrackerScript>();
                tracker.audioSource = tracker.gameObject.AddComponent<AudioSource>();
                tracker.insertedBattery = new Battery();
                tracker.isBeingUsed = true;
                GameObject screen = New("Ecran", tracker.transform);
                tracker.baseRadar = New("Plaque", screen.transform);
                tracker.blipParent = New("Points", screen.transform);
                GameObject blip = New("Point", tracker.blipParent.transform);
                blip.SetActive(false);
                // The pool holds a single inactive blip, so blip.activeSelf shows directly whether
                // the radar is drawing the enemy.
                tracker.blipPool.Add(blip);
                var rm = New("RoundManager").AddComponent<RoundManager>();
                var enemy = New("Enemy").AddComponent<EnemyAI>();
                enemy.gameObject.layer = 19;
                enemy.gameObject.AddComponent<BoxCollider>();
                enemy.transform.position = new Vector3(2f, 0f, 0f);
                rm.SpawnedEnemies.Add(enemy);
                // Sixty steps of 0.05 move the enemy 3 units along z from its start at x = 2, so
                // it keeps moving the whole time the tracker is running.
                for (int i = 0; i < 60; i++)
                {
                    enemy.transform.position += new Vector3(0f, 0f, 0.05f);
                    EngineHost.Frame();
                }
                // A pitch of exactly 1 shows that the source was never retuned for a close
                // contact.
                Assert.Equal(1f, tracker.audioSource.pitch);
                Assert.True(blip.activeSelf);
                // The text must be whole digits, a space and "m", for example "3 m"; the search
                // also looks in inactive children.
                Assert.Matches(@"^\d+ m$", screen.GetComponentInChildren<TextMeshProUGUI>(true).text);

                // The enemy stands still: its blip expires and the dot leaves the disc.
                EngineHost.RunFor(2f);
                Assert.False(blip.activeSelf);
                // A single 0.5 jump counts as new movement, so the expired blip has to come back.
                enemy.transform.position += new Vector3(0f, 0f, 0.5f);
                EngineHost.RunFor(1f);
                Assert.True(blip.activeSelf);
                // Switched off with the blip still fresh: the dot goes too.
                tracker.isBeingUsed = false;
                EngineHost.Frame();
                Assert.False(blip.activeSelf);
            }
            finally
            {
                DestroyCreated();
                RoundManager.Instance = previous;
            }
        }

        [Fact]
        public void controltips()
        {
            HUDManager hudBefore = HUDManager.Instance;
            IngamePlayerSettings settingsBefore = IngamePlayerSettings.Instance;
            // Created before the try so that finally can destroy the asset even when building the
            // settings throws.
            var asset = ScriptableObject.CreateInstance<InputActionAsset>();
            try
            {
                // Binds Sprint to C, which the tip line below shows as Shift.
                asset.AddActionMap("Movement").AddAction("Sprint", InputActionType.Button, "<Keyboard>/c");
                var settings = New("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
                settings.playerInput = settings.gameObject.AddComponent<PlayerInput>();
                settings.playerInput.actions = asset;
                IngamePlayerSettings.Instance = settings;
                var hud = New("HUDManager").AddComponent<HUDManager>();
                var line = New("Tip").AddComponent<TextMeshProUGUI>();
                // The expected ending " : [C]" has a space before the colon that this text lacks,
                // so merely swapping [Shift] for [C] would not pass the assertion.
                line.text = "Sprint: [Shift]";
                hud.controlTipLines = new[] { line };
                HUDManager.Instance = hud;
                EngineHost.Frame();
                // The player's own key (C), not the game's default (Shift).
                Assert.EndsWith(" : [C]", line.text);
            }
            finally
            {
                HUDManager.Instance = hudBefore;
                IngamePlayerSettings.Instance = settingsBefore;
                DestroyCreated();
                Object.DestroyImmediate(asset);
            }
        }

        [Fact]
        public void animsoundsource()
        {
            try
            {
                // A lamp whose animation sound has no source set: the one on the object is wired.
                var lamp = New("Lampe").AddComponent<PlayAudioAnimationEvent>();
                // 100 samples, one channel at 1000 Hz, not streamed: a tenth of a second, enough
                // to be a valid clip.
                lamp.audioClip = AudioClip.Create("clic", 100, 1, 1000, false);
                // The source sits on a child object, so the lookup has to search below the lamp as
                // well as on it.
                var source = New("Son", lamp.transform).AddComponent<AudioSource>();
                lamp.PlayAudio1Oneshot();
                Assert.Same(source, lamp.audioToPlay);
                // Without any source, the sound is skipped (before: NullReferenceException).
                var bare = New("Lampe nue").AddComponent<PlayAudioAnimationEvent>();
                bare.PlayAudio1();
                Assert.Null(bare.audioToPlay);
                // Clips are not GameObjects and DestroyCreated does not track them, so this one is
                // destroyed here.
                Object.DestroyImmediate(lamp.audioClip);
            }
            finally { DestroyCreated(); }
        }

        [Fact]
        public void syncedpropsnull()
        {
            RoundManager before = RoundManager.Instance;
            try
            {
                var rm = New("RoundManager").AddComponent<RoundManager>();
                // Points with no prefab are placed both before and after the valid one, so a null
                // entry must not stop the walk over the points in either position.
                New("Point sans modèle").AddComponent<SpawnSyncedObject>();
                var prefab = New("PeldaRex.Tests.Meuble");
                EngineHost.MakePrefab(prefab);
                New("Point").AddComponent<SpawnSyncedObject>().spawnPrefab = prefab;
                New("Point sans modèle 2").AddComponent<SpawnSyncedObject>();
                rm.SpawnSyncedProps();
                // Unity names an instantiated copy after its prefab with "(Clone)" added, which is
                // how the placed prop is found.
                GameObject placed = GameObject.Find("PeldaRex.Tests.Meuble(Clone)");
                Assert.NotNull(placed);
                // The clone was not made through New, so it is added here to be cleaned up.
                _created.Add(placed);
            }
            finally
            {
                RoundManager.Instance = before;
                DestroyCreated();
            }
        }

        [Fact]
        public void nesteditems()
        {
            StartOfRound before = StartOfRound.Instance;
            try
            {
                StartOfRound.Instance = New("StartOfRound").AddComponent<StartOfRound>();
                // Clears the stored config hash before starting a host again, since other tests in
                // the collection also start one.
                NetworkManager.Singleton.NetworkConfig.ClearConfigHash();
                Assert.True(NetworkManager.Singleton.StartHost());
                // A loot item stored in a moon's cupboard (not the ship's).
                var cupboard = New("Placard");
                cupboard.AddComponent<NetworkObject>();
                var item = New("PeldaRex.Tests.Rangé", cupboard.transform);
                item.AddComponent<NetworkObject>();
                item.AddComponent<GrabbableObject>();
                // Only the stored item is spawned; the cupboard keeps an unspawned NetworkObject.
                item.GetComponent<NetworkObject>().Spawn();
                StartOfRound.Instance.ShipHasLeft();
                // Taken out in place: it is no longer destroyed with the cupboard.
                Assert.Null(item.transform.parent);
                _created.Add(item);
            }
            finally
            {
                StartOfRound.Instance = before;
                // Called in finally so that it runs even after a failed assertion, before the
                // created objects are destroyed.
                GameFixture.EndSession();
                DestroyCreated();
            }
        }

        [Fact]
        public void nestedspawndiag()
        {
            try
            {
                NetworkManager.Singleton.NetworkConfig.ClearConfigHash();
                Assert.True(NetworkManager.Singleton.StartHost());
                var house = New("PeldaRex.Tests.Maison");
                // Only the house is spawned below; the door carries its own NetworkObject and a
                // GrabbableObject under it.
                house.AddComponent<NetworkObject>();
                // The door has a network script: the Watcher fix (nestednet) keeps it.
                var door = New("Porte", house.transform);
                door.AddComponent<NetworkObject>();
                door.AddComponent<GrabbableObject>();
                house.GetComponent<NetworkObject>().Spawn();
                // The count is 1: only the nested door is reported, not the house itself.
                Assert.Contains("« PeldaRex.Tests.Maison » contient 1 objet(s) réseau : Porte", _game.Log);
            }
            finally
            {
                GameFixture.EndSession();
                DestroyCreated();
            }
        }

        [Fact]
        public void flatconnectors()
        {
            var errors = new List<string>();
            // Only errors are collected, so warnings raised while the bounds are worked out do not
            // affect the counts.
            Application.LogCallback onLog = (text, stack, type) => { if (type == LogType.Error) errors.Add(text); };
            Application.logMessageReceived += onLog;
            try
            {
                // Haunted Hotel's flat connector: two doorways back to back, no size on purpose.
                var flat = New("doorway").AddComponent<DunGen.Tile>();
                New("Porte A", flat.transform).AddComponent<DunGen.Doorway>();
                // The second doorway is turned 180 degrees, so the two face away from each other
                // with no geometry between them.
                New("Porte B", flat.transform).AddComponent<DunGen.Doorway>().transform.rotation = Quaternion.Euler(0f, 180f, 0f);
                flat.RecalculateBounds();
                Assert.Empty(errors);
                // Any other empty tile still gets the error.
                New("PeldaRex.Tests.Salle").AddComponent<DunGen.Tile>().RecalculateBounds();
                Assert.Single(errors);
            }
            finally
            {
                Application.logMessageReceived -= onLog;
                DestroyCreated();
            }
        }

        [Fact]
        public void noeudsdehors()
        {
            try
            {
                var rm = New("RoundManager").AddComponent<RoundManager>();
                var old = New("Noeud de la lune d'avant");
                // Both lists share one array whose only entry is destroyed next, leaving a
                // reference that Unity reports as null.
                rm.outsideAINodes = rm.outsideAIDryNodes = new[] { old };
                Object.DestroyImmediate(old);
                var node = New("Noeud");
                // The tag is the only thing that marks this object as an outside node.
                node.tag = "OutsideAINode";
                // The stale list is rebuilt with this moon's nodes.
                Assert.Equal(new[] { node }, rm.GetOutsideAINodes());
            }
            finally { DestroyCreated(); }
        }

        [Fact]
        public void butlerdehors()
        {
            StartOfRound before = StartOfRound.Instance;
            try
            {
                var round = New("StartOfRound").AddComponent<StartOfRound>();
                StartOfRound.Instance = round;
                var player = New("Joueur").AddComponent<GameNetcodeStuff.PlayerControllerB>();
                player.isPlayerControlled = true;
                player.isInsideFactory = false;
                round.allPlayerScripts = new[] { player };
                var butler = New("Butler").AddComponent<ButlerEnemyAI>();
                butler.isOutside = false;
                // Index 0 matches the player's position in allPlayerScripts.
                butler.seenPlayers[0] = true;
                // The Butler is inside and the player is not, which is the case that must clear
                // the entry.
                butler.ForgetSeenPlayers();
                // Gone outside: forgotten at once.
                Assert.False(butler.seenPlayers[0]);
                // Still inside with him: remembered.
                player.isInsideFactory = true;
                butler.seenPlayers[0] = true;
                butler.ForgetSeenPlayers();
                Assert.True(butler.seenPlayers[0]);
            }
            finally
            {
                StartOfRound.Instance = before;
                DestroyCreated();
            }
        }

        [Fact]
        public void ambiancelune()
        {
            SoundManager before = SoundManager.Instance;
            // The two libraries differ only in clip count, three against one.
            var moons = new[] { ScriptableObject.CreateInstance<LevelAmbienceLibrary>(), ScriptableObject.CreateInstance<LevelAmbienceLibrary>() };
            try
            {
                moons[0].insanityMusicAudios = new AudioClip[3];
                moons[1].insanityMusicAudios = new AudioClip[1];
                var sounds = New("SoundManager").AddComponent<SoundManager>();
                sounds.currentLevelAmbience = moons[0];
                sounds.PlayAmbientSound();
                sounds.currentLevelAmbience = moons[1];
                sounds.PlayAmbientSound();
                // The list follows the new moon's one clip (before: indexes 0-2 of the last moon).
                var list = (List<int>)HarmonyLib.AccessTools.Field(typeof(SoundManager), "audioClipProbabilities").GetValue(sounds);
                // After the second call the list must hold a single index, 0, which matches the
                // second moon's one clip.
                Assert.Equal(new[] { 0 }, list);
            }
            finally
            {
                SoundManager.Instance = before;
                DestroyCreated();
                foreach (var moon in moons) Object.DestroyImmediate(moon);
            }
        }

        [Fact]
        public void scanboite()
        {
            StartOfRound before = StartOfRound.Instance;
            // The fix looks once, at the first round's start: another test's round may have been it.
            HarmonyLib.AccessTools.Field(typeof(Plugin).Assembly.GetType("PeldaRex.ScanNodeColliderFix"), "_fait").SetValue(null, false);
            var item = ScriptableObject.CreateInstance<Item>();
            var list = ScriptableObject.CreateInstance<AllItemsList>();
            try
            {
                item.itemName = "Objet de mod";
                // The prefab has no collider on its scan node, the case the round start has to
                // complete.
                item.spawnPrefab = EngineHost.MakePrefab(New("PeldaRex.Tests.ObjetDeMod"));
                var node = New("ScanNode", item.spawnPrefab.transform).AddComponent<ScanNodeProperties>();
                list.itemsList.Add(item);
                var round = New("StartOfRound").AddComponent<StartOfRound>();
                round.allItemsList = list;
                EngineHost.Frame();
                var box = node.GetComponent<BoxCollider>();
                // The node must get a trigger BoxCollider and be moved to the layer named
                // "ScanNode".
                Assert.NotNull(box);
                Assert.True(box.isTrigger);
                Assert.Equal(LayerMask.NameToLayer("ScanNode"), node.gameObject.layer);
            }
            finally
            {
                StartOfRound.Instance = before;
                DestroyCreated();
                Object.DestroyImmediate(item);
                Object.DestroyImmediate(list);
            }
        }

        [Fact]
        public void echoeteint()
        {
            try
            {
                New("AudioReverbPresets").AddComponent<AudioReverbPresets>();
                var player = New("Joueur").AddComponent<GameNetcodeStuff.PlayerControllerB>();
                var zone = New("PeldaRex.Tests.Zone").AddComponent<AudioReverbTrigger>();
                var wind = New("Vent", zone.transform).AddComponent<AudioSource>();
                wind.clip = AudioClip.Create("vent", 1000, 1, 1000, false);
                // The source is disabled while the zone asks for it to be turned on, which is the
                // case that must not call Play on it.
                wind.enabled = false;
                zone.audioChanges = new[] { new switchToAudio { audio = wind, turnAudioOn = true } };
                var warnings = new List<string>();
                // Only warnings are collected, since Unity reports playing a disabled source as a
                // warning.
                Application.LogCallback onLog = (text, stack, type) => { if (type == LogType.Warning) warnings.Add(text); };
                Application.logMessageReceived += onLog;
                try { zone.ChangeAudioReverbForPlayer(player); }
                finally { Application.logMessageReceived -= onLog; }
                Assert.DoesNotContain("Can not play a disabled audio source", warnings);
                // The log names the source by its path from the zone root.
                Assert.Contains("son « PeldaRex.Tests.Zone/Vent » pas relancé", _game.Log);
                Object.DestroyImmediate(wind.clip);
            }
            finally { DestroyCreated(); }
        }

        [Fact]
        public void etatsonvide()
        {
            var type = ScriptableObject.CreateInstance<EnemyType>();
            try
            {
                type.enemyName = "PeldaRex.Tests.Bête";
                var enemy = New("Bête").AddComponent<ButlerEnemyAI>();
                enemy.enemyType = type;
                enemy.creatureVoice = New("Voix", enemy.transform).AddComponent<AudioSource>();
                enemy.creatureSFX = New("Bruits", enemy.transform).AddComponent<AudioSource>();
                // The state has a name but no clips, so there is no sound to play for it.
                enemy.currentBehaviourState = new EnemyBehaviourState { name = "Chasse" };
                var warnings = new List<string>();
                Application.LogCallback onLog = (text, stack, t) => { if (t == LogType.Warning) warnings.Add(text); };
                Application.logMessageReceived += onLog;
                try { enemy.PlayAudioOfCurrentState(); }
                finally { Application.logMessageReceived -= onLog; }
                // Unity's warning about a null clip must not appear; instead the game log names
                // the enemy type, the state and the Voix source.
                Assert.DoesNotContain("PlayOneShot was called with a null AudioClip.", warnings);
                Assert.Contains("son d'état vide pas demandé pour « PeldaRex.Tests.Bête (état « Chasse », Voix) »", _game.Log);
            }
            finally
            {
                DestroyCreated();
                Object.DestroyImmediate(type);
            }
        }
    }
}
