// Stand-in for the Unity engine (not Unity itself): Debug, Application, Time, and EngineHost, the
// frame driver that a host program calls in place of Unity's player loop (EngineHost is not Unity
// API). Time advances by a fixed step per frame.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static partial class Debug
    {
        public static void Log(object message) => Send(LogType.Log, message, null);
        public static void LogWarning(object message) => Send(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Send(LogType.Warning, message, context);
        public static void LogError(object message) => Send(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Send(LogType.Error, message, context);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context) =>
            Application.Raise(exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);

        private static void Send(LogType type, object message, Object context) =>
            Application.Raise(message?.ToString() ?? "Null", type == LogType.Log ? "" : new StackTrace(2, false).ToString(), type);
    }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;

        public static string productName => "Lethal Company";
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.French;
        // The game folder; a host sets it before the boot.
        public static string dataPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "Lethal Company_Data");
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "PeldaRexGame", "persistent");
        public static string temporaryCachePath { get; set; } = Path.Combine(Path.GetTempPath(), "PeldaRexGame", "cache");
        internal static bool IsQuitting;

        internal static void Raise(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }

        // Unity: quitting is raised, then every object is destroyed (OnDisable, OnDestroy).
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (IsQuitting) return;
            if (wantsToQuit != null && wantsToQuit.GetInvocationList().Any(d => !((Func<bool>)d)())) return;
            IsQuitting = true;
            quitting?.Invoke();
            EngineHost.DestroyAll();
        }
    }

    // Thrown by the engine when a destroyed object is used.
    public class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }

    // Thrown by the engine for a misuse such as an undefined tag.
    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }

    public static partial class Time
    {
        internal static readonly Stopwatch Clock = Stopwatch.StartNew();
        internal static double Skipped;
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledDeltaTime => deltaTime;
        public static float time { get; internal set; }
        public static float unscaledTime => time;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)(Clock.Elapsed.TotalSeconds + Skipped);
    }

    // Not Unity API: the player loop of the stand-in. A host calls Frame() (or Frames/RunFor) to
    // run Start, Update, coroutines, LateUpdate and end-of-frame destruction, and Application.Quit
    // to end.
    public static class EngineHost
    {
        private static readonly List<Behaviour> Behaviours = new List<Behaviour>();
        private static readonly List<Object> ToDestroy = new List<Object>();
        private static readonly List<(float at, Action action)> Timers = new List<(float, Action)>();
        private static bool _inFrame;
        public static event Action BeforeFrame;
        // The project's tags (its Tag Manager) besides Unity's own; while none are defined, any
        // tag is accepted.
        internal static readonly HashSet<string> Tags = new HashSet<string>();
        public static void DefineTags(params string[] tags) => Tags.UnionWith(tags);

        internal static void Register(Behaviour b) => Behaviours.Add(b);
        internal static void Unregister(Behaviour b) => Behaviours.Remove(b);
        internal static void Later(float seconds, Action action) => Timers.Add((Time.time + seconds, action));
        internal static void QueueDestroy(Object obj)
        {
            if (_inFrame) { if (!ToDestroy.Contains(obj)) ToDestroy.Add(obj); }
            else Object.DestroyImmediate(obj);
        }

        // Moves a game object out of every scene: a prefab, asleep and unseen by Find*.
        public static T MakePrefab<T>(T go) where T : Object
        {
            GameObject g = go as GameObject ?? (go as Component)?.gameObject;
            g.transform.root.gameObject.SetScene(0);
            return go;
        }

        public static void Frame()
        {
            _inFrame = true;
            try
            {
                Time.frameCount++;
                Time.time += Time.deltaTime;
                Time.Skipped += Time.deltaTime;
                BeforeFrame?.Invoke();
                foreach (var timer in Timers.Where(t => t.at <= Time.time).ToArray())
                {
                    Timers.Remove(timer);
                    timer.action();
                }
                foreach (Behaviour b in Behaviours.ToArray())
                {
                    if (!b.started && b.isActiveAndEnabled) { b.started = true; b.Message("Start"); }
                }
                Each("Update");
                Resume(Coroutine.Phase.Update);
                Each("LateUpdate");
                // Every enabled camera draws once a frame, after LateUpdate.
                foreach (Camera c in Camera.allCameras) c.Render();
                Resume(Coroutine.Phase.EndOfFrame);
            }
            finally
            {
                _inFrame = false;
            }
            foreach (Object o in ToDestroy.ToArray()) Object.DestroyImmediate(o);
            ToDestroy.Clear();
        }

        public static void Frames(int count) { for (int i = 0; i < count; i++) Frame(); }
        public static void RunFor(float seconds) { float end = Time.time + seconds; while (Time.time < end) Frame(); }

        private static void Each(string message)
        {
            foreach (Behaviour b in Behaviours.ToArray())
            {
                if (b.started && b.isActiveAndEnabled) b.Message(message);
            }
        }

        private static void Resume(Coroutine.Phase phase)
        {
            foreach (Behaviour b in Behaviours.ToArray())
            {
                if (b is MonoBehaviour mb && !mb.destroyed)
                {
                    foreach (Coroutine c in mb.coroutines.ToArray()) c.Step(phase);
                }
            }
        }

        internal static void DestroyAll()
        {
            foreach (GameObject go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray())
            {
                Object.DestroyImmediate(go);
            }
        }
    }
}
