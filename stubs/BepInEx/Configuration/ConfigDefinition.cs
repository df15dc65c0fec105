// Stand-in for BepInEx 5 (BepInEx.dll): ConfigDefinition (section and key of a setting) and
// ConfigDescription (its text, acceptable values and tags). BepInEx refuses in section and key
// names the characters its file format cannot hold.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        private static readonly char[] InvalidConfigChars = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        public ConfigDefinition(string section, string key)
        {
            CheckInvalidConfigChars(section, nameof(section));
            CheckInvalidConfigChars(key, nameof(key));
            Key = key;
            Section = section;
        }

        public string Section { get; }
        public string Key { get; }

        private static void CheckInvalidConfigChars(string val, string name)
        {
            if (val == null)
                throw new ArgumentNullException(name);
            if (val != val.Trim())
                throw new ArgumentException("Cannot use whitespace characters at start or end of section and key names", name);
            if (val.IndexOfAny(InvalidConfigChars) >= 0)
                throw new ArgumentException("Cannot use any of the following characters in a config definition: = \\n \\t \\ \" ' [ ]", name);
        }

        public bool Equals(ConfigDefinition other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            return string.Equals(Key, other.Key) && string.Equals(Section, other.Section);
        }

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode()
        {
            unchecked
            {
                return ((Key != null ? Key.GetHashCode() : 0) * 397) ^ (Section != null ? Section.GetHashCode() : 0);
            }
        }

        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            AcceptableValues = acceptableValues;
            Tags = tags;
            Description = description ?? throw new ArgumentNullException(nameof(description));
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }
}
