// Stand-in for BepInEx 5 (BepInEx.dll): Logger, the hub between log sources and listeners. Every
// event of a source in Sources goes to every listener in Listeners. A listener that logs (directly
// or through another source) never gets back an event it caused, so logging cannot recurse.
using System;
using System.Collections;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public static class Logger
    {
        private static readonly ListenerCollection listeners = new ListenerCollection();

        // Source "BepInEx", used by the configuration system.
        private static readonly ManualLogSource InternalLogSource;

        // Listeners now running on this thread: skipped for the events they cause.
        [ThreadStatic]
        private static HashSet<ILogListener> busy;

        static Logger()
        {
            Sources = new SourceCollection();
            InternalLogSource = CreateLogSource("BepInEx");
        }

        public static ICollection<ILogListener> Listeners => listeners;
        public static ICollection<ILogSource> Sources { get; }

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        internal static void Log(LogLevel level, object data) => InternalLogSource.Log(level, data);

        internal static void InternalLogEvent(object sender, LogEventArgs eventArgs)
        {
            busy ??= new HashSet<ILogListener>(ReferenceEqualityComparer.Instance);
            foreach (ILogListener listener in listeners.Snapshot())
            {
                if (listener == null || !busy.Add(listener))
                    continue;
                try
                {
                    listener.LogEvent(sender, eventArgs);
                }
                catch (Exception)
                {
                    // A failing listener must not break the code that logged.
                }
                finally
                {
                    busy.Remove(listener);
                }
            }
        }

        // Thread-safe list; dispatch walks a snapshot so a listener may be added while logging.
        private sealed class ListenerCollection : ICollection<ILogListener>
        {
            private readonly List<ILogListener> items = new List<ILogListener>();
            private ILogListener[] snapshot = new ILogListener[0];

            internal ILogListener[] Snapshot() => snapshot;

            public int Count => snapshot.Length;
            public bool IsReadOnly => false;

            public void Add(ILogListener item)
            {
                lock (items) { items.Add(item); snapshot = items.ToArray(); }
            }

            public bool Remove(ILogListener item)
            {
                lock (items) { bool removed = items.Remove(item); snapshot = items.ToArray(); return removed; }
            }

            public void Clear()
            {
                lock (items) { items.Clear(); snapshot = new ILogListener[0]; }
            }

            public bool Contains(ILogListener item) => Array.IndexOf(snapshot, item) >= 0;
            public void CopyTo(ILogListener[] array, int arrayIndex) => snapshot.CopyTo(array, arrayIndex);
            public IEnumerator<ILogListener> GetEnumerator() => ((IEnumerable<ILogListener>)snapshot).GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        // Adding a source subscribes the hub to its events; removing it unsubscribes.
        private sealed class SourceCollection : ICollection<ILogSource>
        {
            private readonly List<ILogSource> items = new List<ILogSource>();

            public int Count { get { lock (items) return items.Count; } }
            public bool IsReadOnly => false;

            public void Add(ILogSource item)
            {
                if (item == null)
                    throw new ArgumentNullException(nameof(item));
                lock (items) items.Add(item);
                item.LogEvent += InternalLogEvent;
            }

            public bool Remove(ILogSource item)
            {
                if (item == null)
                    return false;
                bool removed;
                lock (items) removed = items.Remove(item);
                if (removed)
                    item.LogEvent -= InternalLogEvent;
                return removed;
            }

            public void Clear()
            {
                ILogSource[] all;
                lock (items) { all = items.ToArray(); items.Clear(); }
                foreach (ILogSource s in all)
                    s.LogEvent -= InternalLogEvent;
            }

            public bool Contains(ILogSource item) { lock (items) return items.Contains(item); }
            public void CopyTo(ILogSource[] array, int arrayIndex) { lock (items) items.CopyTo(array, arrayIndex); }
            public IEnumerator<ILogSource> GetEnumerator() { lock (items) return ((IEnumerable<ILogSource>)items.ToArray()).GetEnumerator(); }
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
