using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DunGen;
using DunGen.Graph;
using HarmonyLib;
using LethalPerformance.Audio;
using LethalPerformance.Caching;
using LethalPerformance.Patches;
using LethalPerformance.Utilities;
using LittleCompany.modifications;
using loaforcsSoundAPI.LethalCompany.Conditions.Dungeon;
using loaforcsSoundAPI.LethalCompany.Patches;
using loaforcsSoundAPI.SoundPacks;
using loaforcsSoundAPI.SoundPacks.Conditions;
using loaforcsSoundAPI.SoundPacks.Data;
using loaforcsSoundAPI.SoundPacks.Data.Conditions;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;
using Object = UnityEngine.Object;

namespace PeldaRex.Tests
{
    // Jobs on sound mods (loaforcsSoundAPI, LethalResonance, SolidLib, FacilityMeltdown), saves,
    // LethalPerformance, Matty's Fixes and CullFactory.
    [Collection("game")]
    public class SoundTests
    {
        private readonly GameFixture _game;
        public SoundTests(GameFixture game) { _game = game; }

        // A replacement of the given pack for "gameObject:source:clip".
        private static SoundReplacementGroup Replacement(string pack, string match, AudioClip clip)
        {
            var group = new SoundReplacementGroup
            {
                Parent = new SoundReplacementCollection { Pack = new SoundPack { Name = pack } },
                Match = match,
                Clip = clip,
            };
            SoundReplacementHandler.Groups.Add(group);
            return group;
        }

        [Fact]
        public void sounddungeon()
        {
            // SoundAPI's broken report (it threw out of GenerateNewFloor on v81) is gone.
            var generate = AccessTools.Method(typeof(RoundManager), "GenerateNewFloor");
            var info = Harmony.GetPatchInfo(generate);
            Assert.True(info == null || info.Postfixes.All(p => p.PatchMethod.Name != nameof(RoundManagerPatch.Reporting)));

            RoundManager previous = RoundManager.Instance;
            var go = new GameObject("RoundManager");
            var flow = ScriptableObject.CreateInstance<DungeonFlow>();
            flow.name = "Level2Flow";
            try
            {
                var rm = go.AddComponent<RoundManager>();
                RoundManager.Instance = rm;
                rm.dungeonGenerator = go.AddComponent<RuntimeDungeon>();
                rm.dungeonGenerator.Generator.DungeonFlow = flow;
                // Conditions on the interior, in a replacement's condition and under NOT / OR.
                var mansion = new DungeonNameCondition { Value = "level2flow" };
                var factory = new DungeonNameCondition { Value = "Level1Flow" };
                Assert.True(new Conditional { Condition = mansion }.Evaluate(null));
                Assert.True(new NotCondition { Condition = factory }.Evaluate(null));
                Assert.True(new LogicGateCondition { IsOr = true, Conditions = new Condition[] { factory, mansion } }.Evaluate(null));
                Assert.False(new LogicGateCondition { Conditions = new Condition[] { factory, mansion } }.Evaluate(null));
            }
            finally
            {
                Object.Destroy(flow);
                Object.Destroy(go);
                RoundManager.Instance = previous;
            }
        }

        [Fact]
        public void soundclip()
        {
            // The replacement of the menu's click is found but its file is not loaded yet.
            SoundReplacementGroup group = Replacement("MenuPack", "MenuManager:MenuSFX:ButtonPress", null);
            try
            {
                bool found = SoundReplacementHandler.TryGetReplacementClip(new[] { "MenuManager", "MenuSFX", "ButtonPress" }, out _, out AudioClip clip, null);
                // "No replacement": the game's own clip is played (before: found with a null clip).
                Assert.False(found);
                Assert.Null(clip);
                Assert.Contains("le remplacement de « ButtonPress » n'est pas encore chargé", _game.Log);
            }
            finally
            {
                SoundReplacementHandler.Groups.Remove(group);
            }
        }

        [Fact]
        public void resowind()
        {
            AudioClip Full(string name)
            {
                AudioClip c = AudioClip.Create(name, 4, 2, 48000, false);
                c.SetData(Enumerable.Repeat(0.8f, 8).ToArray(), 0);
                return c;
            }
            AudioClip wind = Full("WindOutside_LR");
            AudioClip other = Full("WindOutside_Other");
            SoundReplacementGroup resonance = Replacement("LethalResonance", "Environment:WindOutside:Music1", wind);
            SoundReplacementGroup otherPack = Replacement("OtherPack", "Environment:WindOutside2:Music1", other);
            try
            {
                // LethalResonance's outside wind comes back at half its level (-6 dB).
                Assert.True(SoundReplacementHandler.TryGetReplacementClip(new[] { "Environment", "WindOutside", "Music1" }, out _, out AudioClip clip, null));
                Assert.NotSame(wind, clip);
                var data = new float[8];
                Assert.True(clip.GetData(data, 0));
                Assert.All(data, v => Assert.Equal(0.4f, v, 4));
                // The original stays intact, and the same copy is given next time.
                wind.GetData(data, 0);
                Assert.All(data, v => Assert.Equal(0.8f, v, 4));
                SoundReplacementHandler.TryGetReplacementClip(new[] { "Environment", "WindOutside", "Music1" }, out _, out AudioClip again, null);
                Assert.Same(clip, again);
                // Another pack's replacement passes unchanged.
                SoundReplacementHandler.TryGetReplacementClip(new[] { "Environment", "WindOutside2", "Music1" }, out _, out AudioClip kept, null);
                Assert.Same(other, kept);
            }
            finally
            {
                SoundReplacementHandler.Groups.Remove(resonance);
                SoundReplacementHandler.Groups.Remove(otherPack);
                Object.Destroy(wind);
                Object.Destroy(other);
            }
        }

        [Fact]
        public void solidmusic()
        {
            SoundManager previous = SoundManager.Instance;
            var go = new GameObject("SoundManager");
            var moon = new GameObject("MoonMusic");
            AudioClip day = AudioClip.Create("MoonDay", 10, 1, 44100, false);
            AudioClip evening = AudioClip.Create("MoonEvening", 10, 1, 44100, false);
            try
            {
                var sm = go.AddComponent<SoundManager>();
                sm.musicSource = go.AddComponent<AudioSource>();
                var music = moon.AddComponent<SolidLib.Components.API_MoonMusic>();
                music.ambientDayCues = new[] { day };
                music.ambientEveningCues = new[] { evening };
                // More than 200 s since the last track, in the evening, on a moon with its own music.
                Traverse.Create(sm).Field("timeSincePlayingLastMusic").SetValue(300f);
                sm.PlayRandomOutsideMusic(true);
                // The evening track (before: SolidLib took the day list's track).
                Assert.Same(evening, sm.musicSource.clip);
                Assert.True(sm.playingOutsideMusic);
                Assert.Equal(0f, Traverse.Create(sm).Field("timeSincePlayingLastMusic").GetValue<float>());
            }
            finally
            {
                Object.Destroy(go);
                Object.Destroy(moon);
                Object.Destroy(day);
                Object.Destroy(evening);
                SoundManager.Instance = previous;
            }
        }

        [Fact]
        public void clientsave()
        {
            const string name = "W2eLCSaveFile2";
            string path = Path.Combine(Application.persistentDataPath, name);
            ES3File Scheduled()
            {
                var file = new ES3File(name);
                ES3File.cachedFiles[name] = file;
                file.Save("GroupCredits", 900);
                return file;
            }
            File.WriteAllText(path, "{}");
            NetworkManager.Singleton.StartHost();
            EngineHost.Frame();
            try
            {
                // A mod writes into the save file of a player who joined: the write is dropped.
                NetworkManager client = NetcodeHost.ConnectClient();
                using (NetcodeHost.ActAs(client))
                {
                    ES3SaverTask.ScheduleSaveFor(Scheduled());
                    EngineHost.Frame();
                }
                Assert.Equal("{}", File.ReadAllText(path));
                Assert.False(ES3File.cachedFiles.ContainsKey(name));
                Assert.Contains("Sauvegarde : un mod a voulu écrire dans « " + name + " » chez un joueur (pas l'hôte)", _game.Log);
                // The host writes its own save.
                ES3SaverTask.ScheduleSaveFor(Scheduled());
                EngineHost.Frame();
                Assert.Contains("900", File.ReadAllText(path));
            }
            finally
            {
                GameFixture.EndSession();
                ES3File.cachedFiles.Remove(name);
                File.Delete(path);
            }
        }

        [Fact]
        public void shrunkvoice()
        {
            AudioMixerGroup[] groups = Patch_SoundManager.s_VoiceGroups;
            bool[] bypass = Patch_SoundManager.s_VoiceBypass;
            var go = new GameObject("SoundManager");
            var mixer = new AudioMixer();
            SoundManager previous = SoundManager.Instance;
            try
            {
                var sm = go.AddComponent<SoundManager>();
                sm.diageticMixer = mixer;
                sm.playerVoiceMixers = new[] { new AudioMixerGroup { audioMixer = mixer }, new AudioMixerGroup { audioMixer = mixer } };
                // LethalPerformance takes the voice groups: both voices at normal pitch, the effect
                // bypassed. Then Little Company shrinks player 0: his pitch is set on the mixer, the
                // game's value stays 1.
                Patch_SoundManager.Init(sm);
                PlayerModification.SetVoicePitch(0, 1.4f);
                Patch_SoundManager.ApplyVoiceBypass(sm, false);
                // Player 0 gets the pitch effect back (before: left bypassed); player 1 stays bypassed.
                Assert.Equal(new[] { false, true }, Patch_SoundManager.s_VoiceBypass);
                UnityAudioMixerNative.TryGetEffectBypass(Patch_SoundManager.s_VoiceGroups[0], MixerEffect.PitchShifter, out bool bypassed);
                Assert.False(bypassed);
                Assert.Contains("Voix : effet de hauteur gardé pour le joueur 0 (hauteur 1", _game.Log);
            }
            finally
            {
                Object.Destroy(go);
                Object.Destroy(mixer);
                Patch_SoundManager.s_VoiceGroups = groups;
                Patch_SoundManager.s_VoiceBypass = bypass;
                SoundManager.Instance = previous;
            }
        }

        [Fact]
        public void lpinactive()
        {
            var map = UnsafeCacheManager.s_MapGettingInstances;
            map[typeof(GrabbableObject)] = UnsafeCacheManager.FindWithSpawnedBehaviours<GrabbableObject>;
            var go = new GameObject("Key");
            try
            {
                // A scene item left inactive, never spawned on the network.
                var item = go.AddComponent<GrabbableObject>();
                go.SetActive(false);
                // The game's searches including inactive objects are refused by the cache, so
                // Unity's own search runs and finds it (before: "found", with nothing).
                Assert.NotNull(Object.FindObjectOfType<GrabbableObject>(true));
                Assert.Contains(item, Object.FindObjectsOfType<GrabbableObject>(true));
                Assert.Contains("LethalPerformance : recherche de « GrabbableObject » avec les objets inactifs laissée à Unity", _game.Log);
                // Searches without inactive objects keep the mod's cache.
                Assert.True(UnsafeCacheManager.TryGetCachedReferences(typeof(GrabbableObject), FindObjectsInactive.Exclude, out Object[] many));
            }
            finally
            {
                map.Remove(typeof(GrabbableObject));
                Object.Destroy(go);
            }
        }

        [Fact]
        public void lpexclude()
        {
            var map = UnsafeCacheManager.s_MapGettingInstances;
            map[typeof(AudioSource)] = UnsafeCacheManager.FindInCache<AudioSource>;
            var off = new GameObject("BreakerBox");
            var on = new GameObject("Speaker");
            try
            {
                // The cache knows an inactive source first, then an active one.
                AudioSource hidden = off.AddComponent<AudioSource>();
                AudioSource shown = on.AddComponent<AudioSource>();
                off.SetActive(false);
                UnsafeCacheManager.s_Cache.Add(hidden);
                UnsafeCacheManager.s_Cache.Add(shown);
                // The game's searches excluding inactive objects get only the active one (before:
                // both, the inactive one first).
                Assert.Equal(new[] { shown }, Object.FindObjectsOfType<AudioSource>());
                Assert.Same(shown, Object.FindObjectOfType<AudioSource>());
                // Searches including them still get both.
                Assert.Equal(2, Object.FindObjectsOfType<AudioSource>(true).Length);
            }
            finally
            {
                map.Remove(typeof(AudioSource));
                UnsafeCacheManager.s_Cache.Clear();
                Object.Destroy(off);
                Object.Destroy(on);
            }
        }

        [Fact]
        public void meltdownsounds()
        {
            AudioClip Sound(string name)
            {
                AudioClip c = AudioClip.Create(name, 4, 1, 48000, false);
                c.SetData(new[] { 0.3f, 0.3f, 0.3f, 0.3f }, 0);
                return c;
            }
            AudioClip boomClip = Sound("W2eExplosion");
            AudioClip shockClip = Sound("W2eShockwave");
            // The explosion prefab, with its 3D sound.
            var prefab = new GameObject("FacilityExplosion");
            prefab.AddComponent<AudioSource>().clip = boomClip;
            EngineHost.MakePrefab(prefab);
            FacilityMeltdown.MeltdownPlugin.assets.facilityExplosionPrefab = prefab;
            var handlerGo = new GameObject("MeltdownHandler");
            var shockGo = new GameObject("Shockwave");
            var explosion = new GameObject("FacilityExplosion(Clone)");
            try
            {
                // The apparatus is pulled: the meltdown runs, a shockwave passes.
                var handler = handlerGo.AddComponent<FacilityMeltdown.MeltdownSequence.Behaviours.MeltdownHandler>();
                handler.meltdownStarted = true;
                AudioSource shockSource = shockGo.AddComponent<AudioSource>();
                shockSource.clip = shockClip;
                shockGo.AddComponent<FacilityMeltdown.MeltdownSequence.Behaviours.Shockwave>().sound = shockSource;
                handler.shockwave = shockGo;
                EngineHost.Frame();
                // The shockwave is louder (gain 2, softly limited).
                var data = new float[4];
                Assert.NotSame(shockClip, shockSource.clip);
                shockSource.clip.GetData(data, 0);
                Assert.All(data, v => Assert.True(v > 0.45f));
                // The explosion goes off with its 3D sound: it is heard everywhere (before: only
                // near the facility).
                AudioSource boom = explosion.AddComponent<AudioSource>();
                boom.clip = boomClip;
                boom.spatialBlend = 1f;
                handler.explosion = explosion;
                EngineHost.Frame();
                Assert.Equal(0f, boom.spatialBlend);
                Assert.Contains("passée en son « partout » : on l'entend aussi depuis le vaisseau", _game.Log);
            }
            finally
            {
                Object.Destroy(explosion);
                Object.Destroy(handlerGo);
                Object.Destroy(shockGo);
                Object.Destroy(prefab);
                FacilityMeltdown.MeltdownPlugin.assets.facilityExplosionPrefab = null;
                EngineHost.Frame();
                Object.Destroy(boomClip);
                Object.Destroy(shockClip);
            }
        }

        [Fact]
        public void meltdownfog()
        {
            // The explosion prefab: its fog is on a child.
            var explosion = new GameObject("FacilityExplosion");
            try
            {
                var child = new GameObject("Fog");
                child.transform.SetParent(explosion.transform, false);
                var fog = child.AddComponent<UnityEngine.Rendering.HighDefinition.LocalVolumetricFog>();
                explosion.AddComponent<FacilityMeltdown.MeltdownSequence.Behaviours.FacilityExplosionHandler>();
                EngineHost.RunFor(0.5f);
                // The fog is found and grows with the explosion (before: never found, size 0).
                Assert.True(fog.parameters.size.x > 10f);
            }
            finally
            {
                Object.Destroy(explosion);
            }
        }

        [Fact]
        public void mattymesh()
        {
            var objects = new List<Object>();
            T Keep<T>(T o) where T : Object { objects.Add(o); return o; }
            // An item: its model, and an empty mesh on a child; a second item whose model is empty.
            Item Make(string name, Mesh shown, Mesh child)
            {
                var go = Keep(new GameObject(name));
                Item item = Keep(ScriptableObject.CreateInstance<Item>());
                item.itemName = name;
                go.AddComponent<GrabbableObject>().itemProperties = item;
                go.AddComponent<MeshRenderer>();
                go.AddComponent<MeshFilter>().sharedMesh = shown;
                if (child != null)
                {
                    var c = new GameObject("Empty");
                    c.transform.SetParent(go.transform, false);
                    c.AddComponent<MeshFilter>().sharedMesh = child;
                }
                MattyFixes.Patches.ItemPatches.CacheReadableMeshes(go);
                return item;
            }
            Mesh model = Keep(new Mesh { name = "Model", vertices = new[] { Vector3.zero, Vector3.up, Vector3.right } });
            Mesh empty = Keep(new Mesh { name = "Empty" });
            try
            {
                // The model shown is fine: the lightning still targets the item (before: broken).
                Item wrench = Make("W2eWrench", model, empty);
                Assert.DoesNotContain(wrench, MattyFixes.Patches.ItemPatches.BrokenMeshItems);
                // The model shown is empty: the item is still set aside.
                Item hollow = Make("W2eHollow", empty, null);
                Assert.Contains(hollow, MattyFixes.Patches.ItemPatches.BrokenMeshItems);
            }
            finally
            {
                MattyFixes.Patches.ItemPatches.BrokenMeshItems.Clear();
                objects.ForEach(Object.Destroy);
            }
        }

        [Fact]
        public void cullfactorylod()
        {
            // A LOD group of Mones' Attic, with small heights.
            var attic = new GameObject("MonesAttic");
            var culling = new GameObject("CullFactory");
            try
            {
                var group = attic.AddComponent<LODGroup>();
                group.SetLODs(new[] { new LOD(0.008f, null), new LOD(0.004f, null), new LOD(0.002f, null) });
                // CullFactory's culling starts: the levels are set ten times farther, in order
                // (before: all equal at 0.001, refused, the group kept its levels).
                culling.AddComponent<CullFactory.Behaviours.CullingMethods.CullingMethod>();
                float[] heights = group.GetLODs().Select(l => l.screenRelativeTransitionHeight).ToArray();
                Assert.Equal(new[] { 0.0012f, 0.0011f, 0.001f }, heights, (a, b) => Math.Abs(a - b) < 0.00001f);
                Assert.Contains("CullFactory : niveaux de détail remis en ordre pour « MonesAttic »", _game.Log);
            }
            finally
            {
                Object.Destroy(culling);
                Object.Destroy(attic);
                EngineHost.Frame();
            }
        }
    }
}
