using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Scopophobia;
using ShyGuy.AI;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PeldaRex.Tests.Jobs
{
    // Jobs on the game itself that log "actif" at the start: the diagnostics name what they are
    // there to find; the fixes correct the scrap value sync, a client's grab, death and fox
    // sounds, a Baboon Hawk's early rest, tiny cameras and empty play-on-awake sources.
    [Collection("game")]
    public class ActiveGameTests : CreatingTest
    {
        private readonly GameFixture _game;
        public ActiveGameTests(GameFixture game) { _game = game; }


        private static GameObject Child(Component parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        // A desk screen whose model cannot be read (left out of the navigation mesh) is named by
        // its path once the floor is generated.
        [Fact]
        public void pcmonitordiag()
        {
            var mesh = new Mesh { name = "PCMonitor" };
            _created.Add(mesh);
            try
            {
                var desk = new GameObject("Bureau pcmonitordiag");
                _created.Add(desk);
                mesh.UploadMeshData(true);
                Child(desk.transform, "Écran").AddComponent<MeshFilter>().sharedMesh = mesh;
                int from = _game.Log.Length;
                GameFixture.GenerateFloor();
                Assert.Contains("modèle « PCMonitor » non lisible", _game.LogSince(from));
                Assert.Contains("sur « Bureau pcmonitordiag/Écran ».", _game.LogSince(from));
            }
            finally
            {
                DestroyCreated();
            }
        }

        // End of the round on the host: an axe never spawned on the network, kept (inactive) in a
        // belt bag, is named with its bag.
        [Fact]
        public void unspawneddiag()
        {
            RoundManager previous = RoundManager.Instance;
            NetworkManager.Singleton.StartHost();
            try
            {
                var bag = New<BeltBagItem>("Sac unspawneddiag");
                bag.gameObject.AddComponent<NetworkObject>().Spawn();
                var axe = New<GrabbableObject>("Hache unspawneddiag");
                axe.gameObject.AddComponent<NetworkObject>();
                axe.gameObject.SetActive(false);
                bag.objectsInBag.Add(axe);
                int from = _game.Log.Length;
                New<RoundManager>().DespawnPropsAtEndOfRound();
                string log = _game.LogSince(from);
                Assert.Contains("jamais apparu sur le réseau trouvé en fin de manche : « Hache unspawneddiag » (GrabbableObject, actif : False", log);
                Assert.Contains("dans le sac Sac unspawneddiag (n° ", log);
            }
            finally
            {
                RoundManager.Instance = previous;
                GameFixture.EndSession();
                DestroyCreated();
            }
        }

        // Host: a mod removes one of the moon's scrap items before the values go out 11 s later:
        // they go out without it (no "Failed to get networkobject reference for scrap"), the
        // removed item is named, the other one still gets its value.
        [Fact]
        public void scrapsync()
        {
            RoundManager previous = RoundManager.Instance;
            var item = ScriptableObject.CreateInstance<Item>();
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            _created.Add(item);
            _created.Add(level);
            NetworkManager.Singleton.StartHost();
            try
            {
                var bottle = New<GrabbableObject>("Bouteille scrapsync");
                bottle.gameObject.AddComponent<NetworkObject>();
                Child(bottle, "Scan").AddComponent<ScanNodeProperties>();
                bottle.itemProperties = item;
                item.spawnPrefab = EngineHost.MakePrefab(bottle.gameObject);
                item.minValue = 100;
                item.maxValue = 101;
                level.minScrap = 2;
                level.maxScrap = 3;
                level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = item, rarity = 1 });
                var round = New<RoundManager>();
                round.currentLevel = level;
                round.SpawnScrapInLevel();
                GrabbableObject[] spawned = Object.FindObjectsOfType<GrabbableObject>().Where(g => g.itemProperties == item).ToArray();
                _created.AddRange(spawned.Select(g => g.gameObject));
                spawned[0].NetworkObject.Despawn(true);
                int from = _game.Log.Length;

                List<string> errors = GameFixture.Messages(LogType.Error, () => EngineHost.RunFor(12f));

                Assert.DoesNotContain(errors, e => e.Contains("Failed to get networkobject reference for scrap"));
                Assert.Contains("Valeurs du scrap : 1 objet(s) retiré(s) par un mod", _game.LogSince(from));
                Assert.Contains("« Bouteille scrapsync(Clone) » (n° ", _game.LogSince(from));
                Assert.Equal(spawned[1].scrapValue, spawned[1].GetComponentInChildren<ScanNodeProperties>().scrapValue);
            }
            finally
            {
                RoundManager.Instance = previous;
                GameFixture.EndSession();
                DestroyCreated();
            }
        }

        // A player who does not own the Bracken asks for its anger, then destroys an object only
        // the host may destroy: the first error's origin is the game's call, the second names the
        // object and its components.
        [Fact]
        public void errorigin()
        {
            NetworkManager.Singleton.StartHost();
            try
            {
                var bracken = New<FlowermanAI>("Bracken errorigin");
                bracken.gameObject.AddComponent<NetworkObject>().Spawn();
                var crate = New<Light>("Caisse errorigin").gameObject.AddComponent<NetworkObject>();
                crate.Spawn();
                NetworkManager client = NetcodeHost.ConnectClient();
                int from = _game.Log.Length;
                using (NetcodeHost.ActAs(client))
                {
                    bracken.EnterAngerModeServerRpc(5f);
                    Object.DestroyImmediate(crate.gameObject);
                }
                string log = _game.LogSince(from);
                Assert.Contains("origine de l'erreur « Only the owner can invoke » :\n   at FlowermanAI.EnterAngerModeServerRpc", log);
                Assert.Contains("l'objet réseau « Caisse errorigin » (n° ", log);
                Assert.Contains("Composants : UnityEngine.Light.", log);
            }
            finally
            {
                GameFixture.EndSession();
                DestroyCreated();
            }
        }

        // The ship in orbit: a creature that a mod spawns then is named, and listed again when the
        // ship is ready to land.
        [Fact]
        public void orbitspawn()
        {
            StartOfRound previous = StartOfRound.Instance;
            NetworkManager.Singleton.StartHost();
            try
            {
                StartOfRound ship = New<StartOfRound>();
                ship.allPlayerScripts = new[] { New<PlayerControllerB>("Joueur orbitspawn") };
                ship.allPlayerScripts[0].isPlayerControlled = true;
                int from = _game.Log.Length;
                New<ShyGuyPaintingProp>("Tableau orbitspawn").SpawnEnemyOnServer(0);
                _created.AddRange(Object.FindObjectsOfType<ShyGuyAI>().Select(s => s.gameObject));
                ship.SetShipReadyToLand();
                string log = _game.LogSince(from);
                Assert.Contains("une créature apparaît en orbite : « ShyGuy » (composants : ShyGuyAI", log);
                Assert.Contains("créature(s) encore présente(s) en orbite : ShyGuy", log);
            }
            finally
            {
                StartOfRound.Instance = previous;
                GameFixture.EndSession();
                DestroyCreated();
            }
        }

        // A client sees another player pick up a mod item (its parent sync left on): the item
        // goes to the player's hand as a vanilla item does, its parent sync back on afterwards.
        [Fact]
        public void grabparent()
        {
            var prefab = new GameObject("Objet de mod grabparent");
            _created.Add(prefab);
            prefab.AddComponent<GrabbableObject>();
            prefab.AddComponent<NetworkObject>();
            NetworkManager.Singleton.AddNetworkPrefab(EngineHost.MakePrefab(prefab));
            NetworkManager.Singleton.StartHost();
            try
            {
                var item = Object.Instantiate(prefab).GetComponent<GrabbableObject>();
                _created.Add(item.gameObject);
                item.NetworkObject.Spawn();
                var player = New<PlayerControllerB>("Joueur grabparent");
                NetworkManager client = NetcodeHost.ConnectClient();
                NetcodeHost.SynchronizeClient(client);
                NetworkObject copy = client.SpawnManager.SpawnedObjects[item.NetworkObject.NetworkObjectId];
                _created.Add(copy.gameObject);
                using (NetcodeHost.ActAs(client)) player.GrabObjectClientRpc(true, item.NetworkObject);
                Assert.True(copy.transform.parent == player.transform);
                Assert.True(copy.AutoObjectParentSync);
            }
            finally
            {
                GameFixture.EndSession();
                NetworkManager.Singleton.NetworkConfig.Prefabs.Remove(prefab);
                DestroyCreated();
            }
        }

        // A sound asked to start 30 s into a 21 s clip: the source and its clip are named.
        [Fact]
        public void audioseekdiag()
        {
            AudioClip clip = AudioClip.Create("Station audioseekdiag", 21 * 1000, 1, 1000, false);
            _created.Add(clip);
            try
            {
                var radio = New<AudioSource>("Radio audioseekdiag");
                radio.clip = clip;
                int from = _game.Log.Length;
                radio.time = 30f;
                Assert.Contains("position invalide sur « Radio audioseekdiag » (son « Station audioseekdiag ») : position 30", _game.LogSince(from));
            }
            finally
            {
                DestroyCreated();
            }
        }

        // A cutscene camera drawing into a 2×2 image is turned off at its first render error, so
        // the error stops; a camera drawing into a full image keeps drawing.
        [Fact]
        public void tinycamdof()
        {
            var tinyImage = new RenderTexture(2, 2, 0) { name = "Cinématique tinycamdof" };
            var fullImage = new RenderTexture(256, 256, 0);
            _created.Add(tinyImage);
            _created.Add(fullImage);
            try
            {
                var tiny = New<Camera>("Caméra tinycamdof");
                tiny.targetTexture = tinyImage;
                var full = New<Camera>("Écran tinycamdof");
                full.targetTexture = fullImage;
                List<string> errors = GameFixture.Messages(LogType.Error, () => EngineHost.Frames(5));
                Assert.Single(errors, e => e.Contains("Thread group size must be above zero"));
                Assert.False(tiny.enabled);
                Assert.True(full.enabled);
            }
            finally
            {
                DestroyCreated();
            }
        }

        // An animation plays its sound on a source switched off, another on no source at all
        // (the sound is then skipped): each animated object is named, with its source.
        [Fact]
        public void caretdiag()
        {
            try
            {
                var door = New<PlayAudioAnimationEvent>("Porte caretdiag");
                door.audioToPlay = Child(door, "Haut-parleur").AddComponent<AudioSource>();
                door.audioToPlay.enabled = false;
                int from = _game.Log.Length;
                door.PlayAudio1();
                New<PlayAudioAnimationEvent>("Lampe caretdiag").PlayAudio1();
                // A focused field whose text was never laid out: Unity's rebuild error, written
                // the next frame with the stack that asked for it.
                var chat = New<TMP_InputField>("Chat caretdiag");
                chat.textComponent = chat.gameObject.AddComponent<TextMeshProUGUI>();
                chat.ActivateInputField();
                EngineHost.Frames(2);
                string log = _game.LogSince(from);
                Assert.Contains("Diagnostic (curseur du terminal) : « Trying to add Caret", log);
                Assert.Contains("TMP_InputField.LateUpdate", log);
                Assert.Contains("(son d'animation sur une source éteinte) : objet « Porte caretdiag »", log);
                Assert.Contains("PlayAudio1, source « Porte caretdiag/Haut-parleur » (composant allumé False", log);
                Assert.Contains("objet « Lampe caretdiag » (scène ", log);
                Assert.Contains("PlayAudio1, source aucune", log);
            }
            finally
            {
                DestroyCreated();
            }
        }

        // A creature without a death sound dies without Unity's null-clip warning; one with a
        // death sound still plays it.
        [Fact]
        public void deathsound()
        {
            var silent = ScriptableObject.CreateInstance<EnemyType>();
            var loud = ScriptableObject.CreateInstance<EnemyType>();
            loud.dieSFX = AudioClip.Create("Cri deathsound", 1000, 1, 1000, false);
            _created.AddRange(new Object[] { silent, loud, loud.dieSFX });
            try
            {
                EnemyAI Creature(EnemyType type)
                {
                    var enemy = New<EnemyAI>("Monstre deathsound");
                    enemy.enemyType = type;
                    enemy.creatureSFX = enemy.gameObject.AddComponent<AudioSource>();
                    return enemy;
                }
                EnemyAI mute = Creature(silent);
                List<string> warnings = GameFixture.Messages(LogType.Warning, () => mute.KillEnemy());
                Assert.DoesNotContain(warnings, w => w.Contains("PlayOneShot was called with a null AudioClip"));
                Assert.True(mute.isEnemyDead);

                EnemyAI crying = Creature(loud);
                crying.KillEnemy();
                Assert.True(crying.creatureSFX.isPlaying);
            }
            finally
            {
                DestroyCreated();
            }
        }

        // A rest order reaching a Baboon Hawk before its Start: the animator is found in its
        // children as Start finds it, and the bird rests (before: NullReferenceException).
        [Fact]
        public void baboonrepos()
        {
            try
            {
                var baboon = New<BaboonBirdAI>("Baboon Hawk baboonrepos");
                Animator animator = Child(baboon, "Modèle").AddComponent<Animator>();
                baboon.EnemyEnterRestModeClientRpc(true);
                Assert.True(animator.GetBool("sleeping"));
            }
            finally
            {
                DestroyCreated();
            }
        }

        // The fox shoots its tongue while the tongue is still off, and has no shoot sound: the
        // tongue is switched on and its pull sound plays; the missing sound is not asked for.
        [Fact]
        public void renardlangue()
        {
            AudioClip pull = AudioClip.Create("Traction renardlangue", 1000, 1, 1000, false);
            _created.Add(pull);
            try
            {
                var fox = New<BushWolfEnemy>("Renard renardlangue");
                fox.gameObject.AddComponent<NetworkObject>();
                GameObject tongue = Child(fox, "Langue");
                tongue.SetActive(false);
                fox.nest = Child(fox, "Nid").transform;
                fox.tongue = tongue.transform;
                fox.tongueAudio = tongue.AddComponent<AudioSource>();
                fox.tongueAudio.playOnAwake = false;
                fox.tongueAudio.clip = pull;
                fox.shootingTongue = true;
                List<string> warnings = GameFixture.Messages(LogType.Warning, () => fox.Update());
                Assert.DoesNotContain(warnings, w => w.Contains("null AudioClip") || w.Contains("disabled audio source"));
                Assert.True(tongue.activeSelf);
                Assert.True(fox.tongueAudio.isPlaying);
            }
            finally
            {
                DestroyCreated();
            }
        }

        // A piece of furniture registered with an empty play-on-awake source: the source is
        // switched off when the ship starts, so placing the furniture no longer asks Unity to
        // play nothing; a prefab whose own script may give its source a sound is left alone.
        [Fact]
        public void reveilvide()
        {
            StartOfRound previous = StartOfRound.Instance;
            NetworkConfig config = NetworkManager.Singleton.NetworkConfig;
            GameObject Furniture(string name)
            {
                var go = new GameObject(name);
                _created.Add(go);
                go.AddComponent<NetworkObject>();
                Child(go.transform, "Son").AddComponent<AudioSource>();
                return EngineHost.MakePrefab(go);
            }
            GameObject lamp = Furniture("Lampe reveilvide");
            GameObject radio = Furniture("Radio reveilvide");
            radio.AddComponent<PlayAudioAnimationEvent>().audioToPlay = radio.GetComponentInChildren<AudioSource>();
            config.Prefabs.Add(new NetworkPrefab { Prefab = lamp });
            config.Prefabs.Add(new NetworkPrefab { Prefab = radio });
            try
            {
                New<StartOfRound>();
                EngineHost.Frame();
                Assert.False(lamp.GetComponentInChildren<AudioSource>().playOnAwake);
                Assert.True(radio.GetComponentInChildren<AudioSource>().playOnAwake);
                List<string> warnings = GameFixture.Messages(LogType.Warning, () => _created.Add(Object.Instantiate(lamp)));
                Assert.DoesNotContain(warnings, w => w.Contains("Only custom filters can be played"));
            }
            finally
            {
                StartOfRound.Instance = previous;
                config.Prefabs.Remove(lamp);
                config.Prefabs.Remove(radio);
                config.ClearConfigHash();
                DestroyCreated();
            }
        }
    }
}
