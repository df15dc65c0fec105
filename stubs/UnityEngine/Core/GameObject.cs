// Stand-in for the Unity engine (not Unity itself): GameObject with its component list, active
// state, scene, and the lifecycle calls (Awake, OnEnable, OnDisable, OnDestroy) that Unity makes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;
        internal int sceneHandle;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneHandle = SceneManager.ActiveHandle;
            AddComponentInternal(typeof(Transform));
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        private static readonly string[] BuiltInTags = { "Untagged", "Respawn", "Finish", "EditorOnly", "MainCamera", "Player", "GameController" };
        private string _tag = "Untagged";
        // As in Unity, a tag missing from the project's list is refused.
        public string tag
        {
            get => _tag;
            set
            {
                // With an empty EngineHost.Tags list this check is skipped and any tag is
                // accepted; Unity refuses a tag not defined in the project even then.
                if (EngineHost.Tags.Count > 0 && !EngineHost.Tags.Contains(value) && Array.IndexOf(BuiltInTags, value) < 0)
                    throw new UnityException("Tag: " + value + " is not defined.");
                _tag = value;
            }
        }
        public Scene scene => new Scene(transform.root.gameObject.sceneHandle);
        // A prefab or asset lies outside every scene: Find* does not see it and it never wakes.
        internal bool IsPrefab => transform.root.gameObject.sceneHandle == 0;
        internal void SetScene(int handle) => sceneHandle = handle;

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !destroyed && _activeSelf && !IsPrefab && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            bool after = activeInHierarchy;
            if (before != after) PropagateActive(after);
        }

        // Runs Awake/OnEnable or OnDisable down the hierarchy after an active-state change.
        internal void PropagateActive(bool active)
        {
            foreach (Component c in components.ToArray())
            {
                if (c is Behaviour b) { if (active) b.Activate(); else b.Deactivate(); }
            }
            foreach (Transform child in transform.Children.ToArray())
            {
                if (child.gameObject._activeSelf) child.gameObject.PropagateActive(active);
            }
        }

        public bool CompareTag(string tag) => this.tag == tag;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                // new GameObject(name, typeof(RectTransform)): the Transform becomes a RectTransform.
                if (componentType == typeof(RectTransform) && !(components[0] is RectTransform) && transform.parent == null && transform.childCount == 0)
                {
                    components[0].MarkDestroyed();
                    components[0] = new RectTransform { gameObject = this, name = name };
                }
                return transform;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                {
                    if (t != null && GetComponent(t) == null) AddComponent(t);
                }
            }
            Component c = AddComponentInternal(componentType);
            if (c is Behaviour b && activeInHierarchy) b.Activate();
            return c;
        }

        private Component AddComponentInternal(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            return c;
        }

        internal int IndexOf(Component c) => components.IndexOf(c);
        internal Component GetComponentAt(int index, Component original) => components[index];

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => type.IsInstanceOfType(c) && !c.destroyed).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var found = new List<Component>();
            Collect(this, type, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect(GameObject go, Type type, bool includeInactive, List<Component> found)
        {
            // Only activeSelf is tested, so with includeInactive false an active child under an
            // inactive parent is still searched here; Unity returns components only from
            // GameObjects active in the hierarchy.
            if (!includeInactive && !go.activeSelf) return;
            found.AddRange(go.GetComponents(type));
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, type, includeInactive, found);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive) => GetComponentsInParent(type, includeInactive).FirstOrDefault();
        public Component[] GetComponentsInParent(Type type, bool includeInactive)
        {
            var found = new List<Component>();
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.GetComponents(type));
            }
            return found.ToArray();
        }

        public void SendMessage(string methodName, object value)
        {
            foreach (Component c in components.ToArray())
            {
                var m = c.GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                // A component without the method is skipped silently, so a message with no
                // receiver does nothing here, whereas Unity by default logs an error when no
                // component has the method.
                if (m != null) m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { value });
            }
        }

        // A name with '/' is a path: the object's own name last, its parents' before it (a leading
        // '/' asks for a root object).
        public static GameObject Find(string name) =>
            FindObjectsOfType<Transform>().Select(t => t.gameObject).FirstOrDefault(g => name.Contains('/') ? IsAtPath(g.transform, name) : g.name == name);

        private static bool IsAtPath(Transform t, string path)
        {
            string[] parts = path.TrimStart('/').Split('/');
            for (int i = parts.Length - 1; i >= 0; i--, t = t.parent)
            {
                if (t == null || t.name != parts[i]) return false;
            }
            return !path.StartsWith("/") || t == null;
        }

        /// <summary>
        /// An undefined tag gives an empty array in this stub, unlike Unity, which throws a
        /// UnityException for a tag not defined in the project.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => g.tag == tag).ToArray();

        internal override void DestroyNow()
        {
            if (destroyed) return;
            bool wasActive = activeInHierarchy;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray().Reverse())
            {
                if (c is Behaviour b) b.Teardown(wasActive);
                c.MarkDestroyed();
            }
            transform.DetachFromParent();
            MarkDestroyed();
        }

        // Instantiate: copies the hierarchy, then the components' fields with references into the
        // copied hierarchy remapped; the copy wakes like a new object if it is active.
        internal static GameObject Clone(GameObject original, Action<Transform> place)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneShell(original, null, map);
            foreach (var pair in map.ToArray())
            {
                if (pair.Key is Behaviour ob) ((Behaviour)pair.Value).RawEnabled = ob.RawEnabled;
                if (pair.Key is Component oc && !(oc is Transform)) CopyFields(oc, pair.Value, map);
                else if (pair.Key is Transform ot)
                {
                    ((Transform)pair.Value).CopyLocal(ot);
                    if (ot is RectTransform) CopyFields(ot, pair.Value, map);
                }
            }
            copy.name = original.name + "(Clone)";
            copy.SetScene(SceneManager.ActiveHandle);
            place?.Invoke(copy.transform);
            if (copy.activeInHierarchy) copy.PropagateActive(true);
            return copy;
        }

        private static GameObject CloneShell(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(original.name) { layer = original.layer, tag = original.tag, hideFlags = original.hideFlags };
            go._activeSelf = original._activeSelf;
            go.SetScene(0); // no wake-up until the whole copy is built
            if (original.transform is RectTransform && !(go.transform is RectTransform))
            {
                go.components[0].MarkDestroyed();
                go.components[0] = new RectTransform { gameObject = go, name = go.name };
            }
            map[original] = go;
            map[original.transform] = go.transform;
            if (parent != null) go.transform.SetParent(parent, false);
            foreach (Component c in original.components.Skip(1))
            {
                Component cc = go.AddComponentInternal(c.GetType());
                map[c] = cc;
            }
            foreach (Transform child in original.transform.Children) CloneShell(child.gameObject, go.transform, map);
            return go;
        }
    }
}
