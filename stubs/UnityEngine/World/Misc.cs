// Stand-in for the Unity engine (not Unity itself): UnityEngine.Random (a xorshift128 generator
// that starts from the same seed at every launch), SystemInfo, SystemLanguage, RequireComponent,
// Resources, LayerMask, RectTransform, UnityEngine.Profiling.Profiler and
// Unity.Collections.Allocator; plus WorldHost (not Unity API) where the host names the layers.
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public static class Random
    {
        // A snapshot of the generator, to put back later through Random.state.
        [Serializable]
        public struct State
        {
            private int s0;
            private int s1;
            private int s2;
            private int s3;

            internal State(uint a, uint b, uint c, uint d)
            {
                s0 = (int)a;
                s1 = (int)b;
                s2 = (int)c;
                s3 = (int)d;
            }

            internal void Read(out uint a, out uint b, out uint c, out uint d)
            {
                a = (uint)s0;
                b = (uint)s1;
                c = (uint)s2;
                d = (uint)s3;
            }
        }

        private static uint _s0, _s1, _s2, _s3;

        // The same seed at every launch: the sequence repeats from one start to the next.
        static Random() => InitState(0);

        public static void InitState(int seed)
        {
            _s0 = (uint)seed;
            _s1 = _s0 * 1812433253u + 1u;
            _s2 = _s1 * 1812433253u + 1u;
            _s3 = _s2 * 1812433253u + 1u;
        }

        public static State state
        {
            get => new State(_s0, _s1, _s2, _s3);
            set => value.Read(out _s0, out _s1, out _s2, out _s3);
        }

        private static uint Next()
        {
            uint t = _s0 ^ (_s0 << 11);
            _s0 = _s1;
            _s1 = _s2;
            _s2 = _s3;
            _s3 = _s3 ^ (_s3 >> 19) ^ t ^ (t >> 8);
            return _s3;
        }

        // In [0, 1], both ends included.
        public static float value => (Next() & 0x7FFFFFu) * (1f / 8388607f);

        // Both ends included.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        // The upper end excluded; equal ends give min.
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive) return (int)(minInclusive + (long)(Next() % (uint)((long)maxExclusive - minInclusive)));
            if (minInclusive > maxExclusive) return (int)(minInclusive - (long)(Next() % (uint)((long)minInclusive - maxExclusive)));
            return minInclusive;
        }
    }

    public static class SystemInfo
    {
        public static string graphicsDeviceName => "Null Device";
        public static int graphicsMemorySize => 0;
        public static string operatingSystem => RuntimeInformation.OSDescription;
        // Megabytes, as in Unity.
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
    }

    public enum SystemLanguage
    {
        Afrikaans = 0, Arabic = 1, Basque = 2, Belarusian = 3, Bulgarian = 4, Catalan = 5, Chinese = 6, Czech = 7,
        Danish = 8, Dutch = 9, English = 10, Estonian = 11, Faroese = 12, Finnish = 13, French = 14, German = 15,
        Greek = 16, Hebrew = 17, Hungarian = 18, Icelandic = 19, Indonesian = 20, Italian = 21, Japanese = 22,
        Korean = 23, Latvian = 24, Lithuanian = 25, Norwegian = 26, Polish = 27, Portuguese = 28, Romanian = 29,
        Russian = 30, SerboCroatian = 31, Slovak = 32, Slovenian = 33, Spanish = 34, Swedish = 35, Thai = 36,
        Turkish = 37, Ukrainian = 38, Vietnamese = 39, ChineseSimplified = 40, ChineseTraditional = 41, Unknown = 42
    }

    // GameObject.AddComponent adds the listed types first (see Core/GameObject.cs).
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public Type m_Type1;
        public Type m_Type2;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }
    }

    public static class Resources
    {
        // Every live object of the type, active or not, in a scene or not (prefabs and assets too).
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live.Where(type.IsInstanceOfType).ToArray();
    }

    public struct LayerMask
    {
        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++)
            {
                if (WorldHost.LayerNames[i] == layerName && !string.IsNullOrEmpty(layerName)) return i;
            }
            return -1;
        }
    }

    // Not Unity API: settings of the stand-in world that a Unity project keeps in its project
    // settings, for the host (or a test) to fill.
    public static class WorldHost
    {
        // Unity's built-in layer names; the others are the project's.
        internal static readonly string[] LayerNames = NewLayerNames();

        private static string[] NewLayerNames()
        {
            var names = new string[32];
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            return names;
        }

        public static void SetLayerName(int layer, string name) => LayerNames[layer] = name;
    }

    // anchoredPosition is read and written as localPosition's x and y, as it is when the anchors
    // sit on the parent's pivot.
    public partial class RectTransform : Transform
    {
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => Math.Max(GC.GetGCMemoryInfo().TotalCommittedBytes, GC.GetTotalMemory(false));
    }
}

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4
    }
}
