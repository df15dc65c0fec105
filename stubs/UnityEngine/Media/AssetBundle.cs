// Stand-in for the Unity engine (not Unity itself): AssetBundle. A stand-in bundle file cannot hold
// real assets, so a host says with AssetBundle.Provide (not Unity API) which objects the bundle
// at a path holds. As in Unity, one file opens once at a time, and an audio clip whose data was
// never loaded is lost when its bundle is closed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        private static readonly Dictionary<string, Object[]> Provided = new Dictionary<string, Object[]>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<AssetBundle> Loaded = new List<AssetBundle>();
        private string _path;
        private Object[] _assets = new Object[0];

        private AssetBundle() { }

        // Not Unity API: the objects the bundle file at this path holds (prefabs should be kept
        // out of the scenes with EngineHost.MakePrefab).
        public static void Provide(string path, params Object[] assets) => Provided[Path.GetFullPath(path)] = assets ?? new Object[0];

        public static AssetBundle LoadFromFile(string path)
        {
            string full = Path.GetFullPath(path);
            if (!Provided.TryGetValue(full, out Object[] assets))
            {
                if (!File.Exists(full))
                {
                    Debug.LogError("Unable to open archive file: " + path);
                    return null;
                }
                assets = new Object[0];
            }
            if (Loaded.Any(b => string.Equals(b._path, full, StringComparison.OrdinalIgnoreCase)))
            {
                Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            var bundle = new AssetBundle { name = Path.GetFileName(full), _path = full, _assets = assets };
            Loaded.Add(bundle);
            return bundle;
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new AssetBundleCreateRequest(LoadFromFile(path));

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Loaded.ToArray();

        public T[] LoadAllAssets<T>() where T : Object => _assets.OfType<T>().Where(a => a != null).ToArray();

        // unloadAllLoadedObjects destroys the assets; otherwise they stay, but clips whose data
        // was never loaded can no longer load it.
        public void Unload(bool unloadAllLoadedObjects)
        {
            Loaded.Remove(this);
            foreach (Object asset in _assets)
            {
                if (asset == null) continue;
                if (unloadAllLoadedObjects) { DestroyImmediate(asset); continue; }
                foreach (AudioClip clip in Clips(asset))
                {
                    if (clip.loadState == AudioDataLoadState.Unloaded) clip.fileGone = true;
                }
            }
            DestroyImmediate(this);
        }

        // The clips an asset holds: itself, its sources' clips, and its scripts' AudioClip and
        // AudioClip[] fields.
        private static IEnumerable<AudioClip> Clips(Object asset)
        {
            if (asset is AudioClip clip) { yield return clip; yield break; }
            if (!(asset is GameObject go)) yield break;
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                if (c is AudioSource source) { if (source.clip != null) yield return source.clip; continue; }
                if (!(c is MonoBehaviour)) continue;
                for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object v = f.GetValue(c);
                        if (v is AudioClip one && one != null) yield return one;
                        else if (v is AudioClip[] many) foreach (AudioClip a in many) if (a != null) yield return a;
                    }
                }
            }
        }
    }

    public partial class AssetBundleCreateRequest : AsyncOperation
    {
        internal AssetBundleCreateRequest(AssetBundle bundle) { assetBundle = bundle; }

        public AssetBundle assetBundle { get; }
    }
}
