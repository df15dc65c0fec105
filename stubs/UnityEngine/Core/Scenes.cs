// Stand-in for the Unity engine (not Unity itself): scenes. Scene 1 is the first scene loaded at
// the boot; DontDestroyOnLoad objects live in a scene of their own; handle 0 is "no scene" (prefabs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        private readonly int _handle;
        internal Scene(int handle) { _handle = handle; }
        public int handle => _handle;
        // As in Unity, an unloaded scene keeps its name while sceneUnloaded runs.
        public string name => SceneManager.Names.TryGetValue(_handle, out string n) || SceneManager.Unloading.TryGetValue(_handle, out n) ? n : null;
        public bool isLoaded => SceneManager.Names.ContainsKey(_handle);
        public bool IsValid() => _handle != 0 && SceneManager.Names.ContainsKey(_handle);
        public GameObject[] GetRootGameObjects()
        {
            int h = _handle;
            return Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null && g.sceneHandle == h).ToArray();
        }
        public bool Equals(Scene other) => _handle == other._handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => _handle;
        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
    }

    public static class SceneManager
    {
        internal static readonly Dictionary<int, string> Names = new Dictionary<int, string> { [1] = "SampleSceneRelay", [-1] = "DontDestroyOnLoad" };
        // Scenes being unloaded, by handle: their names until sceneUnloaded has run.
        internal static readonly Dictionary<int, string> Unloading = new Dictionary<int, string>();
        internal const int DontDestroyScene = -1;
        internal static int ActiveHandle = 1;
        private static int _next = 2;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        public static int sceneCount => Names.Keys.Count(k => k > 0);
        public static Scene GetActiveScene() => new Scene(ActiveHandle);
        public static Scene GetSceneAt(int index) => new Scene(Names.Keys.Where(k => k > 0).OrderBy(k => k).ElementAt(index));
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.IsValid()) return false;
            ActiveHandle = scene.handle;
            return true;
        }

        // Loads an empty scene of that name (the stand-in has no scene files); Single unloads the
        // others first, destroying their objects.
        public static Scene LoadScene(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (int h in Names.Keys.Where(k => k > 0).ToArray()) Unload(h);
            }
            int handle = _next++;
            Names[handle] = name;
            var scene = new Scene(handle);
            if (mode == LoadSceneMode.Single) ActiveHandle = handle;
            sceneLoaded?.Invoke(scene, mode);
            return scene;
        }
        public static AsyncOperation UnloadSceneAsync(Scene scene) { Unload(scene.handle); return new AsyncOperation(); }

        private static void Unload(int handle)
        {
            if (!Names.ContainsKey(handle)) return;
            var scene = new Scene(handle);
            foreach (GameObject go in scene.GetRootGameObjects()) Object.DestroyImmediate(go);
            Unloading[handle] = Names[handle];
            Names.Remove(handle);
            if (ActiveHandle == handle) ActiveHandle = Names.Keys.Where(k => k > 0).DefaultIfEmpty(0).Min();
            try
            {
                sceneUnloaded?.Invoke(scene);
            }
            finally
            {
                Unloading.Remove(handle);
            }
        }
    }
}

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
    }
}
