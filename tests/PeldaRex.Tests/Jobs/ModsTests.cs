/*
 * Checks PeldaRex's jobs on several mods by calling each mod's own code on small built scenes.
 * These cover store upgrades, contract objects, voice pitch, item warnings, story logs, outside
 * music and the motion tracker's beep volume. The helpers Round, Level and EndRound build and tear
 * down a StartOfRound on a named moon, and the caller must pass the saved StartOfRound.Instance to
 * EndRound. Static mod state such as the voice groups, story logs and Harmony patches is
 * snapshotted before each test changes it and restored in finally. That keeps other tests in the
 * "game" collection unaffected.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LategameCompanyCruiserUpgrades.Patches;
using LittleCompany.compatibility;
using LittleCompany.modifications;
using MoreShipUpgrades.Managers;
using MoreShipUpgrades.UpgradeComponents.Contracts;
using MotionTracker.Patches;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;
using StoryLogs = global::CustomStoryLogs.CustomStoryLogs;
using Object = UnityEngine.Object;

namespace PeldaRex.Tests
{
    // Jobs on Lategame Upgrades, Cruiser Upgrades, LittleCompany, CustomStoryLogs, Welcome To
    // Ooblterra and Motion Tracker V3.
    [Collection("game")]
    public class ModsTests
    {
        private readonly GameFixture _game;
        public ModsTests(GameFixture game) { _game = game; }

        // A round on the given moon: StartOfRound.Instance with its currentLevel and an item list.
        private static StartOfRound Round(string planet)
        {
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            round.currentLevel = Level(planet);
            round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            return round;
        }

        private static SelectableLevel Level(string planet)
        {
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.PlanetName = planet;
            return level;
        }

        /// <summary>
        /// Destroy is deferred to the end of the frame, so the singleton is restored here before
        /// the old round is actually gone.
        /// </summary>
        private static void EndRound(StartOfRound round, StartOfRound previous)
        {
            Object.Destroy(round.currentLevel);
            Object.Destroy(round.allItemsList);
            Object.Destroy(round.gameObject);
            StartOfRound.Instance = previous;
        }

        [Fact]
        public void cruisersync()
        {
            LguStore previous = LguStore.Instance;
            // With Instance null, the rebuild below runs as if no store existed yet.
            LguStore.Instance = null;
            var go = new GameObject("LguStore");
            try
            {
                // A player joins before LguStore exists: the rebuild is left to LguStore (before:
                // NullReferenceException), which puts the Cruiser upgrade in its list as it starts.
                StartOfRoundPatcher.RebuildLguUpgrades();
                var store = go.AddComponent<LguStore>();
                // One frame runs the new store's start code, which adds the Cruiser upgrade to its
                // list.
                EngineHost.Frame();
                Assert.Equal(new[] { "Turbo Tank" }, store.upgrades);
                // From then on the mod's own rebuild runs.
                store.upgrades.Clear();
                StartOfRoundPatcher.RebuildLguUpgrades();
                Assert.Equal(new[] { "Turbo Tank" }, store.upgrades);
            }
            finally
            {
                Object.Destroy(go);
                LguStore.Instance = previous;
            }
        }

        [Fact]
        public void lgucontracts()
        {
            StartOfRound previousRound = StartOfRound.Instance;
            ContractManager previousManager = ContractManager.Instance;
            StartOfRound round = Round("41 Experimentation");
            var manager = new GameObject("ContractManager").AddComponent<ContractManager>();
            manager.contractType = "Exterminator";
            // Only an Exterminator contract on this moon counts as in progress; the Defusal bomb
            // matches neither.
            manager.contractLevel = "41 Experimentation";
            var objects = new List<GameObject>();
            NetworkManager.Singleton.StartHost();
            try
            {
                // Each contract object gets a NetworkObject and a ContractObject with its kind,
                // and is added to objects in creation order, so objects[0] is the bomb.
                NetworkObject Contract(string kind)
                {
                    var go = new GameObject(kind);
                    objects.Add(go);
                    var net = go.AddComponent<NetworkObject>();
                    go.AddComponent<ContractObject>().contractType = kind;
                    return net;
                }
                NetworkObject bomb = Contract("Defusal");
                NetworkObject nest = Contract("Exterminator");
                // Landing: the host spawns every kind of contract object.
                bomb.Spawn(true);
                nest.Spawn(true);
                // The frame lets the job finish handling the spawn, including destroying the
                // rejected object.
                EngineHost.Frame();
                // The bomb of a contract not in progress never reached the network.
                Assert.False(bomb.IsSpawned);
                // The bomb never received a network id, and Unity's == reports its GameObject as
                // destroyed.
                Assert.Equal(0UL, bomb.NetworkObjectId);
                Assert.True(objects[0] == null);
                // The nest of the contract in progress on this moon spawned as before.
                Assert.True(nest.IsSpawned);
            }
            finally
            {
                // Destroy and Shutdown are both deferred, so a frame runs before the manager and
                // the round are torn down.
                objects.ForEach(Object.Destroy);
                NetworkManager.Singleton.Shutdown();
                EngineHost.Frame();
                Object.Destroy(manager.gameObject);
                ContractManager.Instance = previousManager;
                EndRound(round, previousRound);
            }
        }

        [Fact]
        public void lcpitch()
        {
            // The live static list of the mod, not a copy; its contents are snapshotted so finally
            // can put them back.
            List<AudioMixerGroup> groups = MoreCompanyAudioCompatibility.voiceMixerGroups;
            var saved = groups.ToList();
            var mixer = new AudioMixer();
            // Both groups share one mixer, so a pitch set through either group can be read back
            // from that mixer.
            var gone = new AudioMixerGroup { name = "VoicePlayer0", audioMixer = mixer };
            var kept = new AudioMixerGroup { name = "VoicePlayer1", audioMixer = mixer };
            try
            {
                groups.Clear();
                groups.Add(gone);
                groups.Add(kept);
                // Destroyed with its bundle after a trip to a moon and back.
                Object.DestroyImmediate(gone);
                // A player arrives: his voice pitch is set (before: error on the destroyed group).
                MoreCompanyAudioCompatibility.UpdateVoicePitch(1, 1.25f);
                Assert.True(mixer.GetFloat("Pitch", out float pitch));
                Assert.Equal(1.25f, pitch);
                // Only the surviving group is left; the destroyed one was dropped from the list.
                Assert.Equal(new[] { kept }, groups);
            }
            finally
            {
                groups.Clear();
                groups.AddRange(saved);
                Object.Destroy(kept);
                Object.Destroy(mixer);
            }
        }

        [Fact]
        public void lcquiet()
        {
            StartOfRound previous = StartOfRound.Instance;
            StartOfRound round = Round("71 Gordion");
            var bare = new GameObject("BarePrefab");
            var items = new List<Item>();
            try
            {
                // The three Ghost items have no spawnPrefab; Bare gets a prefab with no
                // GrabbableObject, which gives a different warning.
                foreach (string name in new[] { "GhostA", "GhostB", "GhostC", "Bare" })
                {
                    var item = ScriptableObject.CreateInstance<Item>();
                    item.itemName = name;
                    items.Add(item);
                }
                items[3].spawnPrefab = bare;
                round.allItemsList.itemsList.AddRange(items);
                // Recording the log length lets the checks look only at what LoadItems writes.
                int before = _game.Log.Length;
                ItemModification.LoadItems();
                string written = _game.Log.Substring(before);
                // Three "had no spawnPrefab" warnings become one line; the other warning stays.
                Assert.DoesNotContain("Item GhostA had no spawnPrefab", written);
                // The three identical warnings are counted into one line instead of being
                // repeated.
                Assert.Contains("LittleCompany : 3 avertissements « had no spawnPrefab »", written);
                Assert.Contains("Item Bare has no GrabbableObject on its spawnPrefab", written);
            }
            finally
            {
                items.ForEach(Object.Destroy);
                Object.Destroy(bare);
                EndRound(round, previous);
            }
        }

        [Fact]
        public void storylogs()
        {
            // The mod's static dictionary and list are copied here and restored in finally,
            // because the test clears them.
            var savedLogs = new Dictionary<int, string>(StoryLogs.logs);
            var savedUnlocked = StoryLogs.unlockedLogs.ToList();
            StoryLogs.logs.Clear();
            StoryLogs.logs[1] = "Rapport";
            StoryLogs.unlockedLogs.Clear();
            NetworkManager.Singleton.StartHost();
            try
            {
                // Two players report document 1; another mod's document asks for log 99.
                StoryLogs.UnlockStoryLogOnServer(1);
                // A second unlock of the same log must not add a duplicate entry.
                StoryLogs.UnlockStoryLogOnServer(1);
                // Log 99 is not in logs, so nothing is added and a warning naming it is written.
                StoryLogs.UnlockStoryLogOnServer(99);
                Assert.Equal(new[] { 1 }, StoryLogs.unlockedLogs);
                Assert.Contains("CustomStoryLogs : un document demande le journal n° 99, qui n'existe pas", _game.Log);
            }
            finally
            {
                NetworkManager.Singleton.Shutdown();
                EngineHost.Frame();
                StoryLogs.logs.Clear();
                foreach (var pair in savedLogs) StoryLogs.logs[pair.Key] = pair.Value;
                StoryLogs.unlockedLogs.Clear();
                StoryLogs.unlockedLogs.AddRange(savedUnlocked);
            }
        }

        [Fact]
        public void ooblmusic()
        {
            StartOfRound previousRound = StartOfRound.Instance;
            SoundManager previousSound = SoundManager.Instance;
            StartOfRound round = Round("41 Experimentation");
            SelectableLevel experimentation = round.currentLevel;
            SelectableLevel ooblterra = Level("523 Ooblterra");
            var sound = new GameObject("SoundManager").AddComponent<SoundManager>();
            AudioClip dayA = AudioClip.Create("DayA", 44100, 1, 44100, false);
            AudioClip dayB = AudioClip.Create("DayB", 44100, 1, 44100, false);
            sound.daytimeMusicClips = new[] { dayA, dayB };
            sound.musicSource = sound.gameObject.AddComponent<AudioSource>();
            // The private field is set through reflection; 300 s is above the 200 s mentioned
            // below, so the music can play.
            FieldInfo sinceLast = typeof(SoundManager).GetField("timeSincePlayingLastMusic", BindingFlags.NonPublic | BindingFlags.Instance);
            try
            {
                // Another moon, more than 200 s after the last track: the game's day music stays
                // and a day track plays (before: list emptied on every moon, IndexOutOfRangeException).
                sinceLast.SetValue(sound, 300f);
                // On an ordinary moon the clip list stays as it is, and one of its two clips is
                // chosen for the music source.
                sound.PlayRandomOutsideMusic(false);
                Assert.Equal(new[] { dayA, dayB }, sound.daytimeMusicClips);
                Assert.Contains(sound.musicSource.clip, new[] { dayA, dayB });
                // Ooblterra plays its own music: the list is emptied there.
                round.currentLevel = ooblterra;
                sound.PlayRandomOutsideMusic(false);
                Assert.Empty(sound.daytimeMusicClips);
                // The next moon gets the game's list back.
                round.currentLevel = experimentation;
                // The timer is set again because the earlier plays may have reset it.
                sinceLast.SetValue(sound, 300f);
                sound.PlayRandomOutsideMusic(false);
                Assert.Equal(new[] { dayA, dayB }, sound.daytimeMusicClips);
            }
            finally
            {
                Object.Destroy(sound.gameObject);
                SoundManager.Instance = previousSound;
                Object.Destroy(dayA);
                Object.Destroy(dayB);
                Object.Destroy(ooblterra);
                EndRound(round, previousRound);
            }
        }

        /// <summary>
        /// Null except during trackervolume, so Hear records nothing for PlayOneShot calls made by
        /// other tests.
        /// </summary>
        private static List<float> _heard;
        /// <summary>
        /// A Harmony prefix with no return value, so the original PlayOneShot still runs; Harmony
        /// binds volumeScale to the patched method's parameter of the same name.
        /// </summary>
        private static void Hear(float volumeScale) => _heard?.Add(volumeScale);

        [Fact]
        public void trackervolume()
        {
            // The tracker's own beeps exist only with its continuous scan, i.e. with the pulse radar
            // (MotionTracker/PulseRadar) off: its patches on Update are lifted for this test.
            MethodInfo update = AccessTools.Method(typeof(MotionTrackerScript), "Update");
            // A Harmony instance with the same id as PeldaRex's pulse-radar patches, used only to
            // find, remove and later restore that owner's patches.
            var pulse = new Harmony("QuareriaCompany.PeldaRex.pulseradar");
            Patches info = Harmony.GetPatchInfo(update);
            // The patches are recorded before Unpatch removes them, because the removal loses
            // them.
            var lifted = new List<(HarmonyPatchType type, Patch patch)>();
            if (info != null)
            {
                lifted.AddRange(info.Prefixes.Where(p => p.owner == pulse.Id).Select(p => (HarmonyPatchType.Prefix, p)));
                lifted.AddRange(info.Postfixes.Where(p => p.owner == pulse.Id).Select(p => (HarmonyPatchType.Postfix, p)));
                lifted.AddRange(info.Transpilers.Where(p => p.owner == pulse.Id).Select(p => (HarmonyPatchType.Transpiler, p)));
            }
            // Removes only the patches owned by that id; patches from other owners on Update stay
            // in place.
            pulse.Unpatch(update, HarmonyPatchType.All, pulse.Id);
            var ear = new Harmony("PeldaRex.Tests.trackervolume");
            ear.Patch(AccessTools.Method(typeof(AudioSource), "PlayOneShot", new[] { typeof(AudioClip), typeof(float) }),
                prefix: new HarmonyMethod(typeof(ModsTests), nameof(Hear)));
            _heard = new List<float>();
            var objects = new List<GameObject>();
            try
            {
                GameObject Enemy(float x)
                {
                    var go = new GameObject("Enemy") { layer = 19 };
                    go.AddComponent<BoxCollider>();
                    go.transform.position = new Vector3(x, 0f, 0f);
                    objects.Add(go);
                    return go;
                }
                var trackerGo = new GameObject("MotionTracker");
                objects.Add(trackerGo);
                var tracker = trackerGo.AddComponent<MotionTrackerScript>();
                tracker.audioSource = trackerGo.AddComponent<AudioSource>();
                tracker.isBeingUsed = true;
                // One contact 2 m away and one 28 m away, which is the comment's edge of the
                // range.
                GameObject near = Enemy(2f), far = Enemy(28f);
                // The first Update sees the contacts and the second runs after each has moved 0.5
                // m; the test expects exactly one beep per contact.
                tracker.Update();
                near.transform.position += new Vector3(0f, 0f, 0.5f);
                far.transform.position += new Vector3(0f, 0f, 0.5f);
                tracker.Update();
                // Mod's volume 0.5, PingVolumeWhenClose 1: the close contact beeps near 1, the one
                // at the edge of the range near 0.5 (before: both at 0.5).
                Assert.Equal(2, _heard.Count);
                // With a close ping volume of 1 and the mod's volume of 0.5, the near contact's
                // volume should be close to 1 and the far one's close to 0.5.
                Assert.InRange(_heard.Max(), 0.9f, 1f);
                Assert.InRange(_heard.Min(), 0.5f, 0.55f);
            }
            finally
            {
                // Cleared first so that any sound played while the objects are destroyed is not
                // recorded.
                _heard = null;
                objects.ForEach(Object.Destroy);
                ear.UnpatchAll(ear.Id);
                foreach (var (type, patch) in lifted)
                {
                    // Each lifted patch is re-created with its priority, before and after
                    // settings, so its order relative to other patches on Update is kept.
                    var method = new HarmonyMethod(patch.PatchMethod) { priority = patch.priority, before = patch.before, after = patch.after };
                    pulse.Patch(update,
                        prefix: type == HarmonyPatchType.Prefix ? method : null,
                        postfix: type == HarmonyPatchType.Postfix ? method : null,
                        transpiler: type == HarmonyPatchType.Transpiler ? method : null);
                }
            }
        }
    }
}
