using System.Collections.Generic;
using Dawn;
using Dusk.Weights;
using GeneralImprovements.Utilities;
using HarmonyLib;
using JLL.Components;
using LegendWeathers.BehaviourScripts;
using LunarConfig.Objects.Config;
using Unity.Netcode;
using UnityEngine;
using WeatherRegistry;
using WeatherTweaks;
using WeatherTweaks.Definitions;
using Xunit;
using Y4NGZCompany.Facility.Cameras;
using Object = UnityEngine.Object;

namespace PeldaRex.Tests.Jobs
{
    // Jobs on LethalCCTV's cameras, LCGoldScrapMod, GeneralImprovements, LegendWeathers,
    // WeatherTweaks, LunarConfig (with DawnLib) and JLL: each fix seen at work on what the mod does
    // after the start.
    [Collection("game")]
    public class AbsentModsTests : CreatingTest
    {
        private readonly GameFixture _game;
        public AbsentModsTests(GameFixture game) { _game = game; }

        // A camera gives itself its scan node, twice: the node has one trigger box, as wide as its
        // sphere (radius 0.4).
        [Fact]
        public void cctvscanbox()
        {
            try
            {
                var camera = New<CCTVCamera>("Camera cctvscanbox");
                camera.EnsureCameraScanNode();
                camera.EnsureCameraScanNode();
                Transform node = camera.transform.Find("LethalCCTV_CameraScanNode");
                BoxCollider box = Assert.Single(node.GetComponents<BoxCollider>());
                Assert.True(box.isTrigger);
                Assert.Equal(Vector3.one * 0.8f, box.size);
                // Under its own Harmony id: a refusal removes none of the placement scan cache's patches.
                var ensure = AccessTools.Method(typeof(CCTVCamera), "EnsureCameraScanNode");
                Assert.Equal(new[] { "QuareriaCompany.PeldaRex.cctvscanbox" }, Harmony.GetPatchInfo(ensure).Owners);
            }
            finally { DestroyCreated(); }
        }

        // The shop sells three items (the second 20 % off) and the Cruiser (30 % off);
        // LCGoldScrapMod adds its two gold items: they come at full price, the Cruiser keeps its
        // sale after them.
        [Fact]
        public void goldsales()
        {
            try
            {
                var terminal = New<Terminal>("Terminal goldsales");
                var items = new List<Item>();
                foreach (string name in new[] { "Pelle", "Lampe", "Clé" })
                {
                    var item = ScriptableObject.CreateInstance<Item>();
                    item.itemName = name;
                    items.Add(item);
                    _created.Add(item);
                }
                terminal.buyableItemsList = items.ToArray();
                terminal.buyableVehicles = new[] { new BuyableVehicle() };
                terminal.itemSalesPercentages = new[] { 100, 80, 100, 70 };

                StoreAndTerminal.AddGoldItemsToShop();

                Assert.Equal(5, terminal.buyableItemsList.Length);
                Assert.Equal(new[] { 100, 80, 100, 100, 100, 70 }, terminal.itemSalesPercentages);
            }
            finally { DestroyCreated(); }
        }

        // Better monitors on, more monitors off, for the host and the player alike: the player
        // who joins takes the host's monitor layout.
        [Fact]
        public void giecrans()
        {
            bool more = GeneralImprovements.Plugin.AddMoreBetterMonitors.Value;
            GeneralImprovements.Plugin.AddMoreBetterMonitors.Value = false;
            var go = new GameObject("NetworkHelper giecrans");
            go.AddComponent<NetworkObject>();
            var helper = go.AddComponent<NetworkHelper>();
            // The helper is in the scene: the host spawns it as it starts.
            NetworkManager.Singleton.StartHost();
            try
            {
                NetcodeHost.ConnectClient();
                Assert.True(helper.layoutSynced);
            }
            finally
            {
                GameFixture.EndSession();
                Object.DestroyImmediate(go);
                GeneralImprovements.Plugin.AddMoreBetterMonitors.Value = more;
            }
        }

        // A moon tear lands after the moon left (no map container): its fall stops, with no
        // impact and no error.
        [Fact]
        public void larmelune()
        {
            RoundManager previous = RoundManager.Instance;
            try
            {
                New<RoundManager>("RoundManager larmelune");
                var tear = New<MoonTearItem>("Larme larmelune");
                var particles = tear.gameObject.AddComponent<ParticleSystem>();
                tear.fallingParticles = new[] { particles };
                tear.fallingAudio = tear.gameObject.AddComponent<AudioSource>();
                particles.Play();

                tear.EnableFallingEffects(false);

                Assert.False(particles.isPlaying);
            }
            finally
            {
                RoundManager.Instance = previous;
                DestroyCreated();
            }
        }

        // A player's local weather already went from rain to storm when the effect of the
        // progressing weather "Rainy > Stormy" arrives: the progression's effects are shown.
        [Fact]
        public void meteotard()
        {
            StartOfRound previous = StartOfRound.Instance;
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            _created.Add(level);
            var rainy = new Weather("Rainy", LevelWeatherType.Rainy, new ImprovedWeatherEffect());
            var progressing = new ProgressingWeatherType("Rainy > Stormy", (LevelWeatherType)8, rainy);
            Variables.ProgressingWeathers.Add(progressing);
            try
            {
                New<StartOfRound>("StartOfRound meteotard").currentLevel = level;
                level.currentWeather = LevelWeatherType.Stormy;

                ((WeatherTweaksEffect)progressing.Effect).EnableProgressingEffect();

                Assert.True(rainy.Effect.EffectEnabled);
            }
            finally
            {
                Variables.ProgressingWeathers.Remove(progressing);
                StartOfRound.Instance = previous;
                DestroyCreated();
            }
        }

        // C.L.A.R.A's mod gives her +30 in the mine; LunarConfig sets her per-moon list (40 on
        // Vow): on Vow she weighs 70 in the mine again, 40 elsewhere.
        [Fact]
        public void lunarbonus()
        {
            var clara = ScriptableObject.CreateInstance<EnemyType>();
            clara.enemyName = "C.L.A.R.A lunarbonus";
            _created.Add(clara);
            var preset = new SpawnWeightsPreset();
            preset.AddRule(new MoonRule("Vow", 10));
            preset.AddRule(new InteriorRule("Mineshaft", 30));
            NamespacedKey key = NamespacedKey<DawnEnemyInfo>.From("peldarex_tests", clara.enemyName);
            var info = new DawnEnemyInfo(key, clara) { Inside = new DawnEnemyLocationInfo(new WeightTable(new SimpleWeightContextualProvider(preset))) };
            LethalContent.Enemies.Register(key, info);
            LunarCentral.enemyMoonWeights[clara.enemyName] = new Dictionary<string, int> { { "Vow", 40 } };
            try
            {
                LunarCentral.InitEnemyWeights();

                Assert.Equal(70, info.Inside.Weights.GetWeight("Vow", "Mineshaft", LevelWeatherType.None));
                Assert.Equal(40, info.Inside.Weights.GetWeight("Vow", "Facility", LevelWeatherType.None));
            }
            finally
            {
                LunarCentral.enemyMoonWeights.Remove(clara.enemyName);
                LunarCentral.enemyWeightsInitialized = false;
                Traverse.Create(LethalContent.Enemies).Field<Dictionary<string, DawnEnemyInfo>>("_entries").Value.Remove(key.ToString());
                DestroyCreated();
            }
        }

        // A pig's death trigger, never registered on the network: its roll shows its event.
        [Fact]
        public void jllroll()
        {
            try
            {
                var roll = New<RandomizedEvent>("PigDeathTrigger");
                var pentagram = new GameObject("Pentagramme jllroll");
                _created.Add(pentagram);
                pentagram.SetActive(false);
                roll.weightedEvents = new[] { new RandomizedEvent.WeightedEvent { Weight = 10, Target = pentagram } };

                roll.RollEvent();

                Assert.True(pentagram.activeSelf);
            }
            finally { DestroyCreated(); }
        }
    }
}
