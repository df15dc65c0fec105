// Stand-in for Unity Netcode for GameObjects: NetworkSceneManager (scene events, in-scene placed
// objects, server scene loading and unloading), SceneEvent, SceneEventData (the scene
// synchronization a joining client receives) and DefaultSceneManagerHandler.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.Netcode
{
    public enum SceneEventType
    {
        Load,
        Unload,
        Synchronize,
        ReSynchronize,
        LoadEventCompleted,
        UnloadEventCompleted,
        LoadComplete,
        UnloadComplete,
        SynchronizeComplete,
        ActiveSceneChanged,
        ObjectSceneChanged
    }

    public class SceneEvent
    {
        public SceneEventType SceneEventType;
        public string SceneName;
        public ulong ClientId;
    }

    public interface ISceneManagerHandler
    {
        void MoveObjectsFromSceneToDontDestroyOnLoad(ref NetworkManager networkManager, Scene scene);
    }

    public class DefaultSceneManagerHandler : ISceneManagerHandler
    {
        // Before a scene unloads: spawned objects of that scene that must survive it (DestroyWithScene
        // off, dynamically spawned roots) move to DontDestroyOnLoad; the others are despawned by the
        // server, and kept in DontDestroyOnLoad by a client until the server's despawn arrives.
        public void MoveObjectsFromSceneToDontDestroyOnLoad(ref NetworkManager networkManager, Scene scene)
        {
            foreach (NetworkObject networkObject in networkManager.SpawnManager.SpawnedObjectsList.ToList())
            {
                if (networkObject == null || networkObject.gameObject.scene.handle != scene.handle) continue;
                if (!networkObject.DestroyWithScene && networkObject.gameObject.scene != networkManager.SceneManager.DontDestroyOnLoadScene)
                {
                    if (networkObject.transform.parent == null && networkObject.IsSceneObject == false)
                        UnityEngine.Object.DontDestroyOnLoad(networkObject.gameObject);
                }
                else if (networkManager.IsServer)
                {
                    networkObject.Despawn();
                }
                else
                {
                    UnityEngine.Object.DontDestroyOnLoad(networkObject.gameObject);
                }
            }
        }
    }

    public class NetworkSceneManager
    {
        public delegate void SceneEventDelegate(SceneEvent sceneEvent);

        public event SceneEventDelegate OnSceneEvent;

        // In-scene placed objects of this peer not spawned yet: hash, then scene handle.
        public readonly Dictionary<uint, Dictionary<int, NetworkObject>> ScenePlacedObjects = new Dictionary<uint, Dictionary<int, NetworkObject>>();

        private NetworkManager m_NetworkManager;

        public NetworkSceneManager(NetworkManager networkManager)
        {
            m_NetworkManager = networkManager;
        }

        private static Scene? s_DontDestroyOnLoadScene;

        // The scene DontDestroyOnLoad moves objects to (read once from a probe object).
        public Scene DontDestroyOnLoadScene
        {
            get
            {
                if (s_DontDestroyOnLoadScene == null)
                {
                    var probe = new GameObject("DontDestroyOnLoad probe");
                    UnityEngine.Object.DontDestroyOnLoad(probe);
                    s_DontDestroyOnLoadScene = probe.scene;
                    UnityEngine.Object.DestroyImmediate(probe);
                }
                return s_DontDestroyOnLoadScene.Value;
            }
        }

        public void InvokeSceneEvent(SceneEvent sceneEvent)
        {
            SceneEventDelegate handlers = OnSceneEvent;
            if (handlers == null) return;
            NetcodeHost.RunAs(m_NetworkManager, () =>
            {
                foreach (SceneEventDelegate handler in handlers.GetInvocationList())
                {
                    try { handler(sceneEvent); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            });
        }

        // Records the unspawned in-scene objects of a scene that belong to this peer, by hash.
        public void PopulateScenePlacedObjects(Scene sceneToFilterBy, bool clearScenePlacedObjects = true)
        {
            if (clearScenePlacedObjects) ScenePlacedObjects.Clear();
            int ddol = DontDestroyOnLoadScene.handle;
            foreach (NetworkObject networkObject in UnityEngine.Object.FindObjectsOfType<NetworkObject>())
            {
                int sceneHandle = networkObject.gameObject.scene.handle;
                if (sceneHandle != sceneToFilterBy.handle || sceneHandle == ddol) continue;
                if (networkObject.IsSpawned || networkObject.IsSceneObject == false) continue;
                if (networkObject.NetworkManager != m_NetworkManager) continue;
                uint hash = networkObject.EnsureGlobalObjectIdHash();
                if (!ScenePlacedObjects.TryGetValue(hash, out Dictionary<int, NetworkObject> byScene))
                {
                    byScene = new Dictionary<int, NetworkObject>();
                    ScenePlacedObjects[hash] = byScene;
                }
                if (byScene.TryGetValue(sceneHandle, out NetworkObject existing))
                    NetworkLog.LogError("NetworkObject-(" + networkObject.name + ") has the same GlobalObjectIdHash value " + hash + " as " + existing.name + "!");
                else
                    byScene[sceneHandle] = networkObject;
            }
        }

        // Client side: the local in-scene object for a hash from the server (same scene handle in
        // this process, else the only candidate).
        public NetworkObject GetSceneRelativeInSceneNetworkObject(uint globalObjectIdHash, int? networkSceneHandle)
        {
            if (!ScenePlacedObjects.TryGetValue(globalObjectIdHash, out Dictionary<int, NetworkObject> byScene) || byScene.Count == 0) return null;
            if (networkSceneHandle.HasValue && byScene.TryGetValue(networkSceneHandle.Value, out NetworkObject found)) return found;
            return byScene.Count == 1 ? byScene.Values.First() : null;
        }
    }

    // One scene event's data. For a Synchronize event the server writes every spawned object the
    // target client observes (an int count, then each object's SceneObject record followed by its
    // behaviours' synchronization block); the client reads them back and creates its copies.
    public class SceneEventData : IDisposable
    {
        public SceneEventType SceneEventType;
        public ulong TargetClientId;
        public FastBufferReader InternalBuffer;
        private readonly NetworkManager m_NetworkManager;

        public SceneEventData(NetworkManager networkManager)
        {
            m_NetworkManager = networkManager;
        }

        public void WriteSceneSynchronizationData(FastBufferWriter writer)
        {
            List<NetworkObject> objects = m_NetworkManager.SpawnManager.SpawnedObjectsList
                .Where(o => o != null && o.Observers.Contains(TargetClientId))
                .OrderBy(o => o.NetworkObjectId)
                .ToList();
            writer.WriteValueSafe(objects.Count);
            foreach (NetworkObject networkObject in objects) networkObject.GetMessageSceneObject(TargetClientId).Serialize(writer);
        }

        public void CopySceneSynchronizationData(FastBufferReader reader)
        {
            InternalBuffer = new FastBufferReader(reader, Unity.Collections.Allocator.Persistent, reader.Length - reader.Position, reader.Position);
        }

        public void SynchronizeSceneNetworkObjects(NetworkManager networkManager)
        {
            try
            {
                InternalBuffer.ReadValueSafe(out int newObjectsCount);
                for (int i = 0; i < newObjectsCount; i++)
                {
                    var sceneObject = new NetworkObject.SceneObject();
                    sceneObject.Deserialize(InternalBuffer);
                    NetworkObject.AddSceneObject(sceneObject, InternalBuffer, networkManager);
                }
            }
            finally
            {
                InternalBuffer.Dispose();
            }
        }

        public void Dispose()
        {
            if (InternalBuffer.IsInitialized) InternalBuffer.Dispose();
        }
    }
}
