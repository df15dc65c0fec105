using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Welcome_To_Ooblterra.Enemies;
using Xunit;
using Object = UnityEngine.Object;

namespace PeldaRex.Tests
{
    // Jobs on network objects, animations and interior generation (Lot17).
    [Collection("game")]
    public class DungeonTests
    {
        private readonly GameFixture _game;
        public DungeonTests(GameFixture game) { _game = game; }

        [Fact]
        public void despanim()
        {
            // The host despawns an enemy (destroyed at the end of the frame): its animator stops now.
            var go = new GameObject("PeldaRex.Tests.Despawn");
            try
            {
                GameFixture.StartHost();
                var no = go.AddComponent<NetworkObject>();
                var animator = go.AddComponent<Animator>();
                no.Spawn();
                no.Despawn(true);
                Assert.False(animator.enabled);
            }
            finally
            {
                GameFixture.EndSession();
                if (go != null) Object.Destroy(go);
            }
        }

        [Fact]
        public void navsurfdiag()
        {
            // A navigation surface put back three times (it moves) is reported with its path.
            var root = new GameObject("PeldaRex.Tests.Ascenseur");
            try
            {
                var child = new GameObject("SolMobile");
                child.transform.SetParent(root.transform);
                var surface = child.AddComponent<Unity.AI.Navigation.NavMeshSurface>();
                surface.agentTypeID = 7;
                surface.AddData(); // after the one of OnEnable
                surface.AddData();
                Assert.Contains("« PeldaRex.Tests.Ascenseur/SolMobile » (scène", _game.Log);
                Assert.Contains("profil d'agent 7) remis en place 3 fois : il BOUGE", _game.Log);
            }
            finally
            {
                Object.Destroy(root);
            }
        }

        [Fact]
        public void animunsp()
        {
            // A door triggered before its object is spawned: the next animation from the other
            // player is no longer taken for the echo of our own and ignored.
            var go = new GameObject("PeldaRex.Tests.PorteAnimee");
            try
            {
                GameFixture.StartHost();
                go.AddComponent<NetworkObject>();
                var trigger = go.AddComponent<AnimatedObjectTrigger>();
                trigger.TriggerAnimation(null);
                // Once spawned, the server sends every client the other player's animation.
                go.GetComponent<NetworkObject>().Spawn();
                trigger.UpdateAnimClientRpc(false);
                Assert.False(trigger.boolValue);
            }
            finally
            {
                GameFixture.EndSession();
                Object.Destroy(go);
            }
        }

        [Fact]
        public void unsprpc()
        {
            // An RPC of an unspawned object is dropped (it threw); one of a component added after
            // a child that was off when its object spawned is sent with the object's number and runs.
            // Ooblterra's Eye Security picks its target with a ServerRpc.
            StartOfRound previous = StartOfRound.Instance;
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            var player = new GameObject("Player0").AddComponent<PlayerControllerB>();
            round.allPlayerScripts = new[] { player };
            var alone = new GameObject("PeldaRex.Tests.OeilSeul");
            var go = new GameObject("PeldaRex.Tests.Oeil");
            try
            {
                GameFixture.StartHost();
                alone.AddComponent<NetworkObject>();
                alone.AddComponent<EyeSecAI>().SetTargetServerRpc(0);
                Assert.Contains("sur « PeldaRex.Tests.OeilSeul » avant l'apparition de son objet : pas envoyé", _game.Log);

                go.AddComponent<NetworkObject>();
                var child = new GameObject("Tete");
                child.transform.SetParent(go.transform);
                var eye = child.AddComponent<EyeSecAI>();
                child.SetActive(false);
                go.GetComponent<NetworkObject>().Spawn();
                child.SetActive(true);
                eye.SetTargetServerRpc(0);
                Assert.Same(player, eye.targetPlayer);
            }
            finally
            {
                GameFixture.EndSession();
                Object.Destroy(alone);
                Object.Destroy(go);
                Object.Destroy(player.gameObject);
                Object.Destroy(round.gameObject);
                StartOfRound.Instance = previous;
            }
        }

        [Fact]
        public void closestdiag()
        {
            // ClosestPoint asked on a non-convex mesh (Unity refuses it): the shape, its moving
            // area and the caller are logged.
            var root = new GameObject("PeldaRex.Tests.Plateforme");
            try
            {
                root.AddComponent<PlayerPhysicsRegion>();
                var child = new GameObject("Rampe");
                child.transform.SetParent(root.transform);
                var mc = child.AddComponent<MeshCollider>();
                mc.sharedMesh = new Mesh { name = "RampeMesh" };
                mc.ClosestPoint(Vector3.zero);
                string log = _game.Log;
                Assert.Contains("« PeldaRex.Tests.Plateforme/Rampe » (scène", log);
                Assert.Contains("maillage RampeMesh, non convexe) ; zone mobile « PeldaRex.Tests.Plateforme » : point le plus proche demandé par PeldaRex.Tests.DungeonTests.closestdiag", log);
            }
            finally
            {
                Object.Destroy(root);
            }
        }

        [Fact]
        public void nextframe()
        {
            // A message deferred to the next frame, then a freeze longer than the spawn timeout:
            // the cleanup keeps it and it runs at the next frame (it was dropped).
            NetworkManager nm = NetworkManager.Singleton;
            var deferred = new DeferredMessageManager(nm);
            bool ran = false;
            deferred.DeferMessage(IDeferredNetworkMessageManager.TriggerType.OnNextFrame, 42UL, () => ran = true);
            EngineHost.RunFor(nm.NetworkConfig.SpawnTimeout + 0.5f);
            deferred.CleanupStaleTriggers();
            deferred.ProcessNextFrame();
            Assert.True(ran);
        }

        [Fact]
        public void oneshotnoclip()
        {
            // An animation one-shot the interior gave no clip (ACF fans): nothing is played, no
            // null clip reaches the source.
            var root = new GameObject("PeldaRex.Tests.Ventilation");
            var warnings = new System.Collections.Generic.List<string>();
            Application.LogCallback hook = (text, stack, type) => warnings.Add(text);
            Application.logMessageReceived += hook;
            try
            {
                var fan = new GameObject("Ventilateur");
                fan.transform.SetParent(root.transform);
                var ev = fan.AddComponent<PlayAudioAnimationEvent>();
                ev.audioToPlay = fan.AddComponent<AudioSource>();
                ev.PlayAudio2Oneshot();
                Assert.DoesNotContain("PlayOneShot was called with a null AudioClip.", warnings);
                Assert.Contains("« PeldaRex.Tests.Ventilation/Ventilateur (PlayAudio2Oneshot) » : l’intérieur n’en fournit pas, rien joué", _game.Log);
            }
            finally
            {
                Application.logMessageReceived -= hook;
                Object.Destroy(root);
            }
        }

        [Fact]
        public void animdonor()
        {
            // An interior door reusing the game's door animation without its sounds gets the
            // sounds of the game's prefab with that animation.
            var controller = new RuntimeAnimatorController { name = "PeldaRex.Tests.PorteAnim" };
            var source = new GameObject("PorteDuJeu");
            source.AddComponent<Animator>().runtimeAnimatorController = controller;
            var model = source.AddComponent<PlayAudioAnimationEvent>();
            model.audioClip = AudioClip.Create("Ouvre", 10, 1, 1000, false);
            model.audioClip2 = AudioClip.Create("Ferme", 10, 1, 1000, false);
            model.audioClip3 = AudioClip.Create("Bloque", 10, 1, 1000, false);
            GameObject prefab = EngineHost.MakePrefab(source);
            var door = new GameObject("PeldaRex.Tests.PorteInterieur");
            try
            {
                door.AddComponent<Animator>().runtimeAnimatorController = controller;
                var ev = door.AddComponent<PlayAudioAnimationEvent>();
                GameFixture.GenerateFloor();
                Assert.Same(model.audioClip2, ev.audioClip2);
            }
            finally
            {
                Object.Destroy(door);
                Object.Destroy(prefab);
                Object.Destroy(controller);
            }
        }

        [Fact]
        public void floatsound()
        {
            // A blast door with the original's movement sounds but no end sound gets the
            // original's end sounds before the floor is generated; one with none to borrow ends
            // its moves silently.
            AudioClip open = AudioClip.Create("PeldaRex.Tests.Ouvre", 10, 1, 1000, false);
            AudioClip end = AudioClip.Create("PeldaRex.Tests.Fin", 10, 1, 1000, false);
            var original = new GameObject("PeldaRex.Tests.PorteBlindee");
            var door = new GameObject("PeldaRex.Tests.PorteStockage");
            // A mechanism whose movement sound no other has: nothing to borrow.
            var hatch = new GameObject("PeldaRex.Tests.Trappe");
            try
            {
                var a = original.AddComponent<AnimatedObjectFloatSetter>();
                a.trueAudio = open;
                a.completionTrueAudio = a.completionFalseAudio = end;
                var b = door.AddComponent<AnimatedObjectFloatSetter>();
                b.trueAudio = open;
                var c = hatch.AddComponent<AnimatedObjectFloatSetter>();
                c.audioSource = hatch.AddComponent<AudioSource>();
                c.trueAudio = c.falseAudio = AudioClip.Create("PeldaRex.Tests.Grince", 10, 1, 1000, false);
                GameFixture.GenerateFloor();
                Assert.Same(end, b.completionTrueAudio);
                Assert.Same(end, b.completionFalseAudio);
                Assert.Null(c.completionTrueAudio);

                // The hatch opens and closes: each move ends with no sound and no warning.
                int from = _game.Log.Length;
                var warnings = GameFixture.Messages(LogType.Warning, () =>
                {
                    c.SetBool(true);
                    EngineHost.RunFor(1.1f);
                    c.SetBool(false);
                    EngineHost.RunFor(1.1f);
                });
                Assert.Equal(0f, c.currentValue);
                Assert.DoesNotContain("PlayOneShot was called with a null AudioClip.", warnings);
                string said = "Mécanisme animé « PeldaRex.Tests.Trappe » : fin du mouvement sans son de fin";
                Assert.Single(_game.LogSince(from).Split('\n'), line => line.Contains(said));
            }
            finally
            {
                Object.Destroy(original);
                Object.Destroy(door);
                Object.Destroy(hatch);
            }
        }

        [Fact]
        public void foxdiag()
        {
            // A fox throwing in Update (the nest it walks back to is gone): its state and empty
            // fields are logged, the exception still goes out.
            var rm = new GameObject("PeldaRex.Tests.Jour");
            rm.SetActive(false);
            var fox = new GameObject("PeldaRex.Tests.Renard");
            try
            {
                rm.AddComponent<RoundManager>().ResetEnemyVariables(); // a new day: reports allowed again
                GameFixture.StartHost();
                fox.AddComponent<NetworkObject>();
                var wolf = fox.AddComponent<BushWolfEnemy>();
                fox.GetComponent<NetworkObject>().Spawn();
                Assert.Throws<NullReferenceException>(() => wolf.Update());
                Assert.Contains("Renard (Kidnapper Fox) : NullReferenceException dans Update. État 0, mort False, propriétaire True, apparu True", _game.Log);
                Assert.Matches("Champs vides : [^.]*tongueAudio, [^.]*nest", _game.Log);
            }
            finally
            {
                GameFixture.EndSession();
                Object.Destroy(fox);
                Object.Destroy(rm);
            }
        }

        [Fact]
        public void itemdup()
        {
            // Two different items named alike (case and spaces aside) are reported at game start.
            // The report is once per session: another test's StartOfRound may have used it.
            Type diag = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("PeldaRex.ItemNameDuplicatesDiag")).First(t => t != null);
            AccessTools.Field(diag, "_done").SetValue(null, false);
            StartOfRound previous = StartOfRound.Instance;
            var list = ScriptableObject.CreateInstance<AllItemsList>();
            var a = ScriptableObject.CreateInstance<Item>();
            var b = ScriptableObject.CreateInstance<Item>();
            a.name = "PeldaRex.Tests.CleA"; a.itemName = "Clé rouillée"; a.creditsWorth = 12;
            b.name = "PeldaRex.Tests.CleB"; b.itemName = " clé ROUILLÉE ";
            list.itemsList.Add(a);
            list.itemsList.Add(b);
            var go = new GameObject("PeldaRex.Tests.StartOfRound");
            try
            {
                go.AddComponent<StartOfRound>().allItemsList = list;
                EngineHost.Frame();
                Assert.Contains("Objets au même nom « Clé rouillée » : « PeldaRex.Tests.CleA » (modèle aucun, 12 $", _game.Log);
                Assert.Contains("; « PeldaRex.Tests.CleB » (modèle aucun", _game.Log);
            }
            finally
            {
                Object.Destroy(go);
                Object.Destroy(list);
                Object.Destroy(a);
                Object.Destroy(b);
                StartOfRound.Instance = previous;
            }
        }

        [Fact]
        public void tilebounds()
        {
            // A room whose stored box is kilometres wide (Backdoors) gets the box of what it draws
            // before generation ends.
            var room = new GameObject("PeldaRex.Tests.Piece");
            try
            {
                room.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(10f, 4f, 10f)) };
                room.AddComponent<MeshRenderer>();
                var tile = room.AddComponent<DunGen.Tile>();
                tile.Bounds = new Bounds(Vector3.zero, new Vector3(5000f, 4f, 5000f));
                GameFixture.GenerateFloor();
                Assert.Equal(10f, tile.Bounds.size.x, 3);
                Assert.Contains("boîte fausse de la pièce « PeldaRex.Tests.Piece » recalculée", _game.Log);
            }
            finally
            {
                Object.Destroy(room);
            }
        }

        [Fact]
        public void doorblocker()
        {
            // An unused doorway's blocker wall carrying a never-spawned NetworkObject (ACF Site)
            // stays under its doorway (Netcode put it back where it was).
            var door = new GameObject("PeldaRex.Tests.Porte");
            var wall = new GameObject("PeldaRex.Tests.MurACF");
            try
            {
                wall.AddComponent<NetworkObject>();
                var doorway = door.AddComponent<DunGen.Doorway>();
                doorway.BlockerSceneObjects.Add(wall);
                doorway.ProcessDoorwayObjects();
                Assert.Same(door.transform, wall.transform.parent);
            }
            finally
            {
                Object.Destroy(door);
                if (wall != null) Object.Destroy(wall);
            }
        }
    }
}
