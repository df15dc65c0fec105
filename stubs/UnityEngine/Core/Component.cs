// Stand-in for the Unity engine (not Unity itself): Component, Behaviour and MonoBehaviour with
// Unity's message methods (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) called
// by name, and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Component : Object
    {
        private GameObject _gameObject;
        // Unity: using a destroyed component throws.
        public GameObject gameObject
        {
            get => destroyed ? throw new MissingReferenceException($"The object of type '{GetType().Name}' has been destroyed but you are still trying to access it.") : _gameObject;
            internal set => _gameObject = value;
        }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public bool CompareTag(string tag) => gameObject.CompareTag(tag);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive) => gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => gameObject.GetComponentInParent(type);
        public void SendMessage(string methodName, object value) => gameObject.SendMessage(methodName, value);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform) { _gameObject.DestroyNow(); return; }
            // As in Unity, a component that another one on the object requires stays, with an error.
            foreach (Component other in _gameObject.components)
            {
                if (other == this || other.destroyed) continue;
                foreach (RequireComponent r in other.GetType().GetCustomAttributes(typeof(RequireComponent), true))
                {
                    if ((r.m_Type0 != null && r.m_Type0.IsInstanceOfType(this)) || (r.m_Type1 != null && r.m_Type1.IsInstanceOfType(this))
                        || (r.m_Type2 != null && r.m_Type2.IsInstanceOfType(this)))
                    {
                        Debug.LogError("Can't remove " + GetType().Name + " because " + other.GetType().Name + " depends on it", this);
                        return;
                    }
                }
            }
            if (this is Behaviour b) b.Teardown(_gameObject.activeInHierarchy);
            _gameObject.components.Remove(this);
            MarkDestroyed();
        }
    }

    public partial class Behaviour : Component
    {
        internal bool RawEnabled = true;
        internal bool awoken, onEnableCalled, started;

        public bool enabled
        {
            get => RawEnabled;
            set
            {
                if (RawEnabled == value) return;
                RawEnabled = value;
                if (!gameObject.activeInHierarchy) return;
                if (value) Activate(); else if (onEnableCalled) { onEnableCalled = false; Message("OnDisable"); }
            }
        }
        public bool isActiveAndEnabled => !destroyed && RawEnabled && gameObject.activeInHierarchy && awoken;

        // The game object became active (or the component was added to an active one).
        internal void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                EngineHost.Register(this);
                Message("Awake");
                if (destroyed || !gameObject.activeInHierarchy) return;
            }
            if (RawEnabled && !onEnableCalled)
            {
                onEnableCalled = true;
                Message("OnEnable");
            }
        }

        internal void Deactivate()
        {
            if (onEnableCalled) { onEnableCalled = false; Message("OnDisable"); }
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
        }

        internal void Teardown(bool wasActive)
        {
            if (onEnableCalled) { onEnableCalled = false; Message("OnDisable"); }
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
            if (awoken) Message("OnDestroy");
            EngineHost.Unregister(this);
        }

        internal void Message(string method)
        {
            for (Type t = GetType(); t != null && t != typeof(Behaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try
                {
                    object r = m.Invoke(this, null);
                    // Start may be a coroutine in Unity.
                    if (r is IEnumerator e && this is MonoBehaviour mb) mb.StartCoroutine(e);
                }
                catch (TargetInvocationException ex)
                {
                    Debug.LogException(ex.InnerException ?? ex, this);
                }
                return;
            }
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!", this);
                return null;
            }
            var co = new Coroutine(this, routine);
            coroutines.Add(co);
            co.Step(Coroutine.Phase.Now);
            return co;
        }
        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            routine.Stop();
            coroutines.Remove(routine);
        }
        public void StopAllCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray()) c.Stop();
            coroutines.Clear();
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _until;
        public float waitTime { get; set; }
        /// <summary>
        /// The end time is fixed here, when the object is built, so setting waitTime later changes
        /// nothing in this stub; Unity reads waitTime only when keepWaiting is first checked, and
        /// that is when its wait begins.
        /// </summary>
        public WaitForSecondsRealtime(float time) { waitTime = time; _until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < _until;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }

    // A running coroutine: a stack of enumerators (a yielded IEnumerator runs nested) and what the
    // top one waits for.
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Phase { Now, Update, EndOfFrame }
        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _wait;
        private float _resumeAt;
        internal readonly IEnumerator Routine;
        internal bool Done { get; private set; }

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            Routine = routine;
            _stack.Push(routine);
        }

        internal void Stop() { Done = true; _stack.Clear(); }

        private bool Ready(Phase phase)
        {
            switch (_wait)
            {
                case null: return phase == Phase.Update;
                case WaitForEndOfFrame _: return phase == Phase.EndOfFrame;
                case WaitForSeconds _: return phase == Phase.Update && Time.time >= _resumeAt;
                case Coroutine c: return phase == Phase.Update && c.Done;
                case CustomYieldInstruction y: return phase == Phase.Update && !y.keepWaiting;
                default: return phase == Phase.Update;
            }
        }

        // Runs the routine until its next yield, if what it waits for is over.
        internal void Step(Phase phase)
        {
            if (Done) return;
            if (phase != Phase.Now && !Ready(phase)) return;
            _wait = null;
            while (_stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, _owner);
                    Stop();
                    _owner.coroutines.Remove(this);
                    return;
                }
                if (Done) return;
                if (!more) { _stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { _stack.Push(nested); continue; }
                _wait = y;
                if (y is WaitForSeconds w) _resumeAt = Time.time + w.seconds;
                return;
            }
            Done = true;
            _owner.coroutines.Remove(this);
        }
    }
}
