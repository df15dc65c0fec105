// Stand-in for the Unity engine (not Unity itself): UnityEngine.Object with Unity's rule that a
// destroyed object compares equal to null, the registry behind the Find* methods, Destroy and
// Instantiate.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public partial class Object
    {
        private static int _nextId;
        // Every live object, in creation order; destroyed ones leave it.
        internal static readonly List<Object> Live = new List<Object>();
        private readonly int _id;
        internal bool destroyed;
        private string _name = "";

        public Object()
        {
            _id = ++_nextId;
            Live.Add(this);
        }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => destroyed ? "null" : $"{name} ({GetType().FullName})";

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        // Unity destroys at the end of the frame; outside a frame the host destroys at once.
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (t > 0f) { EngineHost.Later(t, () => DestroyImmediate(obj)); return; }
            EngineHost.QueueDestroy(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            // allowDestroyingAssets is ignored here, so assets and prefabs are destroyed as well;
            // Unity refuses to destroy an asset unless it is true.
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }

        // Overridden by GameObject and Component, which run OnDisable/OnDestroy first.
        internal virtual void DestroyNow() => MarkDestroyed();
        internal void MarkDestroyed()
        {
            destroyed = true;
            Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // The root of any object passed is moved to the kept scene here, unlike Unity, which
            // only acts on a root GameObject and just warns for a child.
            if (go != null) go.transform.root.gameObject.SetScene(SceneManagement.SceneManager.DontDestroyScene);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) =>
            Copy(original, t => { if (parent != null) t.SetParent(parent, false); t.SetPositionAndRotation(position, rotation); });
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Instantiate(original, position, rotation, null);
        public static Object Instantiate(Object original, Transform parent) => Copy(original, t => { if (parent != null) t.SetParent(parent, false); });
        public static Object Instantiate(Object original) => Copy(original, null);

        // Unity places the copy (parent, position) before it wakes (Awake, OnEnable).
        private static Object Copy(Object original, Action<Transform> place)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return GameObject.Clone(go, place);
            if (original is Component c) return GameObject.Clone(c.gameObject, place).GetComponentAt(c.gameObject.IndexOf(c), c);
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, null);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        // Copies what Unity serializes (public or [SerializeField] fields, not [NonSerialized],
        // and every field of the engine's own types),
        // declared below UnityEngine.Object, mapping references to objects of the cloned hierarchy
        // onto their copies. Lists, arrays and [Serializable] classes are copied, not shared; other
        // fields keep the new instance's own values.
        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                if (t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(GameObject) || t == typeof(Transform)) continue;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // The engine's own components keep their state natively: all of it is copied.
                    bool engine = t.Assembly == typeof(Object).Assembly;
                    if (f.IsNotSerialized || f.IsInitOnly || !(engine || f.IsPublic || f.IsDefined(typeof(SerializeField), false))) continue;
                    if (TryCopyValue(f.GetValue(from), map, out object v)) f.SetValue(to, v);
                }
            }
        }

        private static bool TryCopyValue(object v, Dictionary<Object, Object> map, out object copy)
        {
            copy = v;
            if (v == null || v is string || v.GetType().IsValueType) return true;
            if (v is Object o)
            {
                if (map != null && map.TryGetValue(o, out Object mapped)) copy = mapped;
                return true;
            }
            if (v is Array array)
            {
                var a = (Array)array.Clone();
                for (int i = 0; i < a.Length; i++) if (TryCopyValue(a.GetValue(i), map, out object e)) a.SetValue(e, i);
                copy = a;
                return true;
            }
            Type type = v.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (object item in (System.Collections.IList)v) list.Add(TryCopyValue(item, map, out object e) ? e : null);
                copy = list;
                return true;
            }
            if (type.IsSerializable && !typeof(Delegate).IsAssignableFrom(type) && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                copy = Activator.CreateInstance(type, true);
                CopyFields(v, copy, map);
                return true;
            }
            return false;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive) => FindObjectsOfType(type, includeInactive).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static Object FindAnyObjectByType(Type type) => FindObjectOfType(type);
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) =>
            Live.Where(o => type.IsInstanceOfType(o) && IsSceneObject(o, includeInactive)).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);

        // Find* sees objects of loaded scenes only (not assets, not prefabs kept aside).
        private static bool IsSceneObject(Object o, bool includeInactive)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go == null || go.IsPrefab) return false;
            if (!includeInactive)
            {
                if (!go.activeInHierarchy) return false;
                if (o is Behaviour b && !b.enabled) return false;
            }
            return true;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            // Only Awake is called here, unlike Unity, where CreateInstance also calls OnEnable on
            // the new object.
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(so, null);
            return so;
        }
    }
}
